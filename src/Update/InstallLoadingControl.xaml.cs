/*
 * Code-behind for the twelve-bar spinner; it only loads the XAML, whose Loaded trigger starts the
 * staggered fade animation on its own.
 */
using System.Windows.Controls;

namespace TorroRia.Update
{
    /// <summary>
    /// Interaction logic for InstallLoadingControl.xaml
    /// </summary>
    public partial class InstallLoadingControl : UserControl
    {
        public InstallLoadingControl()
        {
            InitializeComponent();
        }
    }
}
