// Stand-in for the view of the sign-in form, from the maker's client authentication library (not available).
namespace PelsaVik.Client.Auth.Desktop.Views
{
    public partial class LoginView : System.Windows.Controls.UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
