/*
 * WPF user control whose constructor calls InitializeComponent to build its content from the
 * paired XAML.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.TestTabs.ServicesList
{
    public partial class ServicesListView : System.Windows.Controls.UserControl
    {
        public ServicesListView()
        {
            InitializeComponent();
        }
    }
}
