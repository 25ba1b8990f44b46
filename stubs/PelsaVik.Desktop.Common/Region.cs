// Stand-in for the region hosting of the maker's PelsaVik.Desktop.Common (not available):
// Region.Name on a content control shows the view model exported for that region.
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;

namespace PelsaVik.Desktop.Common.Services
{
    public static class Region
    {
        public static readonly DependencyProperty NameProperty = DependencyProperty.RegisterAttached(
            "Name", typeof(string), typeof(Region), new PropertyMetadata(null, OnNameChanged));

        public static string GetName(DependencyObject d) => (string)d.GetValue(NameProperty);

        public static void SetName(DependencyObject d, string value) => d.SetValue(NameProperty, value);

        private static void OnNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ContentControl host && e.NewValue is string name)
                View.SetModel(host, IoC.Get<IRegionManager>().GetRegion(name));
        }
    }
}
