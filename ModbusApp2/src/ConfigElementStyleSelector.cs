/*
 * Chooses a WPF style for configuration items, using InactiveStyle when the slave that owns the
 * item is bypassed and ActiveStyle otherwise. Jobs and values find their slave by index through
 * Config, so Config must be set first.
 */
using System.Windows.Controls;
using System.Windows;


namespace ModbusApp2
{
    class ConfigElementStyleSelector : StyleSelector
    {
        public Style ActiveStyle { get; set; }
        public Style InactiveStyle { get; set; }
        public DeviceConfig Config { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            try
            {
                if (item is DeviceConfig_Job)
                    return Config.Slaves[(item as DeviceConfig_Job).SlaveIndex].Bypassed ? InactiveStyle : ActiveStyle;

                if (item is DeviceConfig_Slave)
                    return (item as DeviceConfig_Slave).Bypassed ? InactiveStyle : ActiveStyle;

                // A value needs two lookups: its JobIndex selects a job, and that job's SlaveIndex
                // selects the slave.
                if (item is DeviceConfig_Value)
                    return Config.Slaves[Config.Jobs[(item as DeviceConfig_Value).JobIndex].SlaveIndex].Bypassed ? InactiveStyle : ActiveStyle;
            }
            catch { }
            // Other item types, and any failed lookup such as a stale index or a null Config, fall
            // back to the base selector.
            return base.SelectStyle(item, container);
        }
    }
}
