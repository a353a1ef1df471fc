using System.Windows;
using System.Windows.Controls;
using UniversalDeviceApplication.ViewModels;

namespace UniversalDeviceApplication.Converter
{
    /// <summary>
    /// Shows a site object with the folder template when it is a folder, else with the device
    /// template.
    /// </summary>
    public class ObjectDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SiteObjectDeviceTemplate { get; set; }
        public DataTemplate SiteObjectGroupTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return item is SiteObject siteObject && siteObject.IsFolder ? SiteObjectGroupTemplate : SiteObjectDeviceTemplate;
        }
    }
}
