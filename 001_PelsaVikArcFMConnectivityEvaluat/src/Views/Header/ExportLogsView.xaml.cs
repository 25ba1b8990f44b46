/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.Header
{
    public partial class ExportLogsView : System.Windows.Controls.UserControl
    {
        public ExportLogsView()
        {
            InitializeComponent();
        }
    }
}
