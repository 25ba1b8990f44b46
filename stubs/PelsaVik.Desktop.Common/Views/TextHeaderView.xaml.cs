// Stand-in for the view of a text header item, from the maker's desktop libraries (not available).
namespace PelsaVik.Desktop.Common.Views
{
    public partial class TextHeaderView : System.Windows.Controls.UserControl
    {
        public TextHeaderView()
        {
            InitializeComponent();
        }
    }
}
