/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.Stages
{
    public partial class UpdateStageView : System.Windows.Controls.UserControl
    {
        public UpdateStageView()
        {
            InitializeComponent();
        }
    }
}
