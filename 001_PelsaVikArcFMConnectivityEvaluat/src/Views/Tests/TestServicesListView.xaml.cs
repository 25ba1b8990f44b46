/*
 * WPF user control; its constructor builds the content from the paired XAML markup.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views.Tests
{
    public partial class TestServicesListView : System.Windows.Controls.UserControl
    {
        public TestServicesListView()
        {
            InitializeComponent();
        }
    }
}
