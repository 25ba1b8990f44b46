/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined layout.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views {
    
    
    /// <summary>
    /// AceMainView
    /// </summary>
    public partial class AceMainView : System.Windows.Controls.UserControl {
        
        public AceMainView() {
            InitializeComponent();
        }
    }
}
