/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.TestTabs.ServiceBus
{
    public partial class ServiceBusView : System.Windows.Controls.UserControl
    {
        public ServiceBusView()
        {
            InitializeComponent();
        }
    }
}
