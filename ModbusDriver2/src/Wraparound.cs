/*
 * Offset arithmetic on a ring of max positions, where values run from 0 to max - 1.
 */
namespace ModbusDriver2
{
    /*
     * Arithmetic with wraparound for circular buffers
     */
    public static class Wraparound
    {
        public static uint Add(uint a, uint b, uint max)
        {
            if ((max - a) <= b)
            {
                // With a = 90, b = 20 and max = 100, this gives 10.
                return b - (max - a);
            }
            else
            {
                return a + b;
            }
        }

        public static uint Sub(uint a, uint b, uint max)
        {
            if (b > a)
            {
                // With a = 5, b = 10 and max = 100, this gives 95.
                return max - b + a;
            }
            else
            {
                return a - b;
            }
        }

        public static uint Diff(uint a, uint b, uint max)
        {
            if (a >= b)
            {
                return a - b;
            }
            else
            {
                return a + (max - b);
            }
        }

        public static bool Greater(uint a, uint b, uint max)
        {
            uint d1, d2;
            if (a > b)
            {
                d1 = a - b;
                d2 = b + (max - a);
            }
            else
            {
                d2 = b - a;
                d1 = a + (max - b);
            }

            // a counts as ahead of b when the forward step from b to a is the shorter one. With a
            // = 5, b = 95 and max = 100, d1 = 10 and d2 = 90, so the result is true.
            return (d1 < d2);
        }

        public static bool GreaterOrEqual(uint a, uint b, uint max)
        {
            return (a == b) || Greater(a, b, max);
        }


    }
}
