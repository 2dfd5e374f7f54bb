/*
 * Thin wrappers over the WPF MessageBox that show an OK-only dialog with a warning, error or
 * information icon, and return nothing to the caller.
 */
using System.Windows;

namespace BelreTo.Database.UI
{
    /// <summary>
    /// 对话框工具：WPF 消息框
    /// </summary>
    public static class DialogHelper
    {
        /// <summary>警告提示</summary>
        public static void ShowWarning(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>错误提示</summary>
        public static void ShowError(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>成功提示</summary>
        public static void Success(string message)
        {
            // Unlike the other two, this one takes no title and always uses 成功.
            MessageBox.Show(message, "成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
