// Stand-in for the view of the header's alert button, from the maker's desktop libraries (not available).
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
