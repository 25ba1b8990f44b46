namespace PelsaVik.Desktop.Common.Views
{
    public partial class NotificationView : System.Windows.Controls.UserControl
    {
        public NotificationView()
        {
            InitializeComponent();
        }
    }
}
