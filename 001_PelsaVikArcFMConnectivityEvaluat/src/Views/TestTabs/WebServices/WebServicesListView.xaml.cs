/*
 * WPF user control whose constructor calls InitializeComponent to build its content from the
 * paired XAML.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.TestTabs.WebServices
{
    public partial class WebServicesListView : System.Windows.Controls.UserControl
    {
        public WebServicesListView()
        {
            InitializeComponent();
        }
    }
}
