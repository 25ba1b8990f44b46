/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.Header
{
    public partial class UpdatesIconView : System.Windows.Controls.UserControl
    {
        public UpdatesIconView()
        {
            InitializeComponent();
        }
    }
}
