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
