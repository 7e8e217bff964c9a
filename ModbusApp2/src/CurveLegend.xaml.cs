/*
 * A WPF user control that shows one legend entry through four dependency properties: ValueName,
 * Index, Value and Enabled. Its constructor makes the control its own data context, so the
 * bindings in its XAML read these properties directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for CurveLegend.xaml
    /// </summary>
    public partial class CurveLegend : UserControl
    {
        /// <summary>
        /// These are dependency properties, so WPF bindings and change notification work on them.
        /// The defaults are an empty name, index 0, value 0 and disabled.
        /// </summary>
        public static readonly DependencyProperty ValueNameProperty = DependencyProperty.Register("ValueName", typeof(string), typeof(CurveLegend), new PropertyMetadata(""));
        public static readonly DependencyProperty IndexProperty = DependencyProperty.Register("Index", typeof(int), typeof(CurveLegend), new PropertyMetadata(0));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(CurveLegend), new PropertyMetadata(0d));
        public static readonly DependencyProperty EnabledProperty = DependencyProperty.Register("Enabled", typeof(bool), typeof(CurveLegend), new PropertyMetadata(false));

        public string ValueName
        {
            get { return (string)GetValue(ValueNameProperty); }
            set { SetValue(ValueNameProperty, value); }
        }
        public int Index
        {
            get { return (int)GetValue(IndexProperty); }
            set { SetValue(IndexProperty, value); }
        }
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public bool Enabled
        {
            get { return (bool)GetValue(EnabledProperty); }
            set { SetValue(EnabledProperty, value); }
        }

        public CurveLegend()
        {
            InitializeComponent();
            // With the control as its own data context, a binding set on it from outside without
            // an explicit source also resolves against the control rather than against the
            // parent's data context.
            DataContext = this;
        }
    }
}
