/*
 * Shows a modal dialog built from a fresh AppMessagebox window and reduces its outcome to OK or
 * Cancel. Show is the only public entry point: it creates the window, has each private setter copy
 * one argument onto the window or its controls, and then blocks in ShowWindow until the user
 * closes it. The two static fields carry state between these calls: the current window, and the
 * result that ShowWindow writes and Show returns. Every setter assumes CreateAppMessagebox has
 * already run for the current call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TorroRia.Update
{
    /// <summary>
    /// 自定义消息对话框 
    /// </summary>
    public class CustomMessageBox
    {
        /// <summary>
        /// Replaced on every Show call, so it always refers to the most recent dialog.
        /// </summary>
        private static AppMessagebox _appMessageBox;
        /// <summary>
        /// Written only by ShowWindow after the dialog closes, and read by Show right afterwards.
        /// </summary>
        private static MessageBoxResult _dialogResult;

        /// <summary>
        /// 显示自定义消息框
        /// </summary>
        /// <param name="ownerWin">设置拥有此对话框的 Window</param>
        /// <param name="messageBoxText">将在消息对话框中显示的文本</param>
        /// <param name="caption">绑定到该对话框标题栏的字符串</param>
        /// <param name="boxButton">将在消息框中显示的按钮</param>
        /// <param name="boxImage">将在消息框中显示的图标</param>
        /// <param name="boxButtonContentOk">将在 OK 按钮上显示的文字</param>
        /// <param name="boxButtonContentCancel">将在 Cancel 按钮上显示的文字</param>
        /// <param name="startupLocation">显示对话框上首次出现的窗口位置</param>
        public static MessageBoxResult Show(Window ownerWin, string messageBoxText, string caption, MessageBoxButton boxButton, MessageBoxImage boxImage, string boxButtonContentOk = "", string boxButtonContentCancel = "", WindowStartupLocation startupLocation = WindowStartupLocation.CenterOwner)
        {
            // Must come first, because every later step dereferences _appMessageBox.
            CreateAppMessagebox();
            // Owner and startup location are set before ShowWindow because WPF applies them when
            // the window is shown; with the default CenterOwner the dialog opens centred on
            // ownerWin.
            SetOwner(ownerWin);
            SetCaption(caption);
            SetIcon(boxImage);
            SetMessageBoxText(messageBoxText);
            SetButton(boxButton);
            // With the default arguments both buttons get an empty string as content, so callers
            // pass captions to see text on them.
            SetBoxButtonContent(boxButtonContentOk, boxButtonContentCancel);
            SetWindowStartupLocation(startupLocation);
            // Blocks until the dialog closes, after which _dialogResult holds the outcome.
            ShowWindow();
            return _dialogResult;
        }

        /// <summary>
        /// 创建消息对话框对象
        /// </summary>
        private static void CreateAppMessagebox()
        {
            _appMessageBox = new AppMessagebox();
        }

        /// <summary>
        /// 设置拥有此消息对话框的 Window
        /// </summary>
        private static void SetOwner(Window window)
        {
            _appMessageBox.Owner = window;
        }

        /// <summary>
        /// 绑定到该消息对话框的标题栏字符
        /// </summary>
        private static void SetCaption(string caption)
        {
            _appMessageBox.Title = caption;
        }
        /// <summary>
        /// 在消息对话框中显示的字符内容
        /// </summary>
        private static void SetMessageBoxText(string context)
        {
            _appMessageBox.MessAge_Content.Text = context;
        }
        /// <summary>
        /// 显示在 Ok，Cancel 按钮的字符
        /// </summary>
        private static void SetBoxButtonContent(string boxButtonContentOk, string boxButtonContentCancel)
        {
            _appMessageBox.BT_OK.Content = boxButtonContentOk;
            _appMessageBox.BT_CANCEL.Content = boxButtonContentCancel;
        }

        /// <summary>
        /// 显示对话框上首次出现的窗口位置
        /// </summary>
        private static void SetWindowStartupLocation(WindowStartupLocation startupLocation)
        {
            _appMessageBox.WindowStartupLocation = startupLocation;
        }
        /// <summary>
        /// 显示消息对话框
        /// </summary>
        private static void ShowWindow()
        {
            // ShowDialog returns only after the window closes, giving true, false or null.
            bool? result = _appMessageBox.ShowDialog();

            // Only a true result counts as confirmation; a false result from a dismissed window
            // and a null result both become Cancel.
            if (result == true)
            {
                _dialogResult = MessageBoxResult.OK;
            }
            else
            {
                _dialogResult = MessageBoxResult.Cancel;
            }
        }
        /// <summary>
        /// 隐藏消息对话框
        /// </summary>
        private static void HideWindow()
        {
            // Hide leaves the window object alive and still referenced by _appMessageBox.
            _appMessageBox.Hide();
        }
        /// <summary>
        /// 显示在消息框中的图标
        /// </summary>
        private static void SetIcon(MessageBoxImage boxImage)
        {
            // Any value other than Warning or Error, including None and Question, falls back to
            // the info icon, so an image is shown in every case.
            switch (boxImage)
            {
                case MessageBoxImage.Warning:
                    _appMessageBox.BOX_IMAGE.Source = new BitmapImage(new System.Uri("../Icons/MessboxWarning.png", System.UriKind.Relative));
                    _appMessageBox.BOX_IMAGE.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Error:
                    _appMessageBox.BOX_IMAGE.Source = new BitmapImage(new System.Uri("../Icons/MessboxError.png", System.UriKind.Relative));
                    _appMessageBox.BOX_IMAGE.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Information:
                    _appMessageBox.BOX_IMAGE.Source = new BitmapImage(new System.Uri("../Icons/MessboxInfo.png", System.UriKind.Relative));
                    _appMessageBox.BOX_IMAGE.Visibility = Visibility.Visible;
                    break;
                default:
                    _appMessageBox.BOX_IMAGE.Source = new BitmapImage(new System.Uri("../Icons/MessboxInfo.png", System.UriKind.Relative));
                    _appMessageBox.BOX_IMAGE.Visibility = Visibility.Visible;
                    break;


            }

        }
        /// <summary>
        /// 在消息对话框中显示按钮
        /// </summary>
        private static void SetButton(MessageBoxButton boxButton)
        {
            // OK is made visible in every case, and only OKCancel also shows the Cancel button, so
            // values such as YesNo display a single OK button.
            switch (boxButton)
            {
                case MessageBoxButton.OK:
                    _appMessageBox.BT_OK.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    _appMessageBox.BT_OK.Visibility = Visibility.Visible;
                    _appMessageBox.BT_CANCEL.Visibility = Visibility.Visible;
                    break;
                default:
                    _appMessageBox.BT_OK.Visibility = Visibility.Visible;
                    break;
            }
        }
    }
}
