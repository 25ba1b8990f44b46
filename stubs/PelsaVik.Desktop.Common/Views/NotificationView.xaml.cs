// Stand-in for the view of the notifications panel, from the maker's desktop libraries (not available).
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
