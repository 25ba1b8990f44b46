/*
 * WPF user control whose constructor builds its content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views
{
    public partial class AppView : System.Windows.Controls.UserControl
    {
        public AppView()
        {
            InitializeComponent();
        }
    }
}
