/*
 * Code-behind for the message dialog: only the OK button has a handler here, and it reports
 * confirmation to the caller by setting DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroRia.Update
{
    /// <summary>
    /// AppMessagebox.xaml 的交互逻辑
    /// </summary>
    public partial class AppMessagebox : CustomWindow
    {
        public AppMessagebox()
        {
            InitializeComponent();
        }

        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            base.DialogResult = true;
        }
    }
}
