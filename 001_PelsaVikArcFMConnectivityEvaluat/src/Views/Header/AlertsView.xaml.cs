/*
 * WPF user control whose constructor builds its content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.Header
{
    public partial class AlertsView : System.Windows.Controls.UserControl
    {
        public AlertsView()
        {
            InitializeComponent();
        }
    }
}
