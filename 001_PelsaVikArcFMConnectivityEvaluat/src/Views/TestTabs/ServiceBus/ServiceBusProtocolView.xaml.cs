/*
 * WPF user control whose constructor calls InitializeComponent to build its content from the
 * paired XAML.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.TestTabs.ServiceBus
{
    public partial class ServiceBusProtocolView : System.Windows.Controls.UserControl
    {
        public ServiceBusProtocolView()
        {
            InitializeComponent();
        }
    }
}
