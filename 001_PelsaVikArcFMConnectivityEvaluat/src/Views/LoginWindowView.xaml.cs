/*
 * WPF window whose constructor builds its content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views
{
    public partial class LoginWindowView : System.Windows.Window
    {
        public LoginWindowView()
        {
            InitializeComponent();
        }
    }
}
