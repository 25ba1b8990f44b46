/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views
{
    public partial class SelectedAppView : System.Windows.Controls.UserControl
    {
        public SelectedAppView()
        {
            InitializeComponent();
        }
    }
}
