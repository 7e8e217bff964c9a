/*
 * A mutable pair of two values. Declared in ModbusApp2, it takes precedence over System.Tuple
 * there, so Plot's serieLines uses this type.
 */
namespace ModbusApp2
{
    class Tuple<T1, T2>
    {
        public Tuple()
        {
        }

        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1
        {
            get;
            set;
        }

        public T2 Item2
        {
            get;
            set;
        }
    }
}
