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
