namespace PelsaVik.Desktop.Common.Views.Notifications
{
    public partial class AlertHeaderView : System.Windows.Controls.UserControl
    {
        public AlertHeaderView()
        {
            InitializeComponent();
        }
    }
}
