/*
 * Code-behind for the user status header view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;


namespace PelsaVik.ArcFMConnectivityEvaluator.Views.Header
{
    public partial class UserStatusView : UserControl
    {
        public UserStatusView()
        {
            InitializeComponent();
        }
    }
}
