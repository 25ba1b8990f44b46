/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.Stages
{
    public partial class AboutProductStageView : System.Windows.Controls.UserControl
    {
        public AboutProductStageView()
        {
            InitializeComponent();
        }
    }
}
