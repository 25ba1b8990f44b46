// Stand-in for the view of a window stage, from the maker's desktop libraries (not available).
namespace PelsaVik.WindowsPresentation.Controls
{
    public partial class WindowStageView : System.Windows.Controls.UserControl
    {
        public WindowStageView()
        {
            InitializeComponent();
        }
    }
}
