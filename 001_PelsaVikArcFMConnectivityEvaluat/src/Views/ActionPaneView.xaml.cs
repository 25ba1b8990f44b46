/*
 * Code-behind for a second WPF user control that only loads its XAML layout.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Views {
    
    
    /// <summary>
    /// ActionPaneView
    /// </summary>
    public partial class ActionPaneView : System.Windows.Controls.UserControl {
        
        public ActionPaneView() {
            // Without this call, none of the XAML-declared elements would exist.
            InitializeComponent();
        }
    }
}
