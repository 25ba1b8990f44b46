/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views
{
    public partial class RightHeaderView : System.Windows.Controls.UserControl
    {
        public RightHeaderView()
        {
            InitializeComponent();
        }
    }
}
