/*
 * Converts implicitly between bool and WPF Visibility: true maps to Visible and false to
 * Collapsed. Hidden converts to false, so negating a Hidden value yields Visible.
 */
using System.Windows;

namespace ModbusApp2
{
    public class BoolVisibility
    {
        private bool visible;

        public static implicit operator BoolVisibility(bool visible)
        {
            return new BoolVisibility() { visible = visible };
        }

        public static implicit operator Visibility(BoolVisibility boolVisibility)
        {
            return boolVisibility.visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public static implicit operator BoolVisibility(Visibility visibility)
        {
            return new BoolVisibility() { visible = visibility == Visibility.Visible };
        }

        public static BoolVisibility operator !(BoolVisibility operand)
        {
            return new BoolVisibility() { visible = !operand.visible };
        }
    }
}
