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
