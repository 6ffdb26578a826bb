/*
 * Chooses the template for each device item, looking up PairedDeviceTemplate for paired devices
 * and RootDeviceTemplate for all others, searched from the container's resources upward. Items
 * that are not a BaseDevice, or containers that are not a FrameworkElement, get null, which leaves
 * WPF's default choice in place.
 */
using Fenrevel.Wss.SetupTool.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    internal class DeviceItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (container is FrameworkElement element && item is BaseDevice device)
            {
                if (device.IsPaired)
                {
                    return element.FindResource("PairedDeviceTemplate") as DataTemplate;
                }
                else
                {
                    return element.FindResource("RootDeviceTemplate") as DataTemplate;
                }
            }

            return null;
        }
    }
}
