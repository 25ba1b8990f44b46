/*
 * WPF window whose constructor builds its content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views
{
    public partial class MainWindowView : System.Windows.Window
    {
        public MainWindowView()
        {
            InitializeComponent();
        }
    }
}
