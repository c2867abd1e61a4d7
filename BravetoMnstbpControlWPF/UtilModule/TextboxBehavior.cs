/*
 * Attached property SelectAll: when set to true on a TextBox, it selects all the text each time
 * the left mouse button is released over the box. Setting it back to false removes the handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace UtilModule
{
    /// <summary>
    /// テキストボックスのフォーカス、マウスクリック時に
    /// 全選択になるようにするビヘイビア
    /// </summary>
    public class TextboxBehavior
    {
        #region SelectAllプロパティ

        public static bool GetSelectAll(DependencyObject obj)
        { return (bool)obj.GetValue(SelectAllProperty); }
        public static void SetSelectAll(DependencyObject obj, bool value)
        { obj.SetValue(SelectAllProperty, value); }
        /// <summary>
        /// Defaults to false. The callback runs only when the value actually changes, so setting
        /// true twice does not subscribe the handler twice.
        /// </summary>
        public static readonly DependencyProperty SelectAllProperty =
            DependencyProperty.RegisterAttached(
                "SelectAll", typeof(bool),
                typeof(TextboxBehavior),
                new PropertyMetadata(
                    new PropertyChangedCallback(SelectAll_PropertyChanged)
                    ));
        #endregion
        private static void SelectAll_PropertyChanged
            (DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            // TextBox以外では何もしない
            var tb = obj as TextBox;
            // Other elements are ignored, so no handler is ever attached to them.
            if (tb == null)
            {
                return;
            }

            // マウスクリック時のイベント設定
            if ((bool)e.NewValue == true)
            {
                tb.PreviewMouseLeftButtonUp += SelectAll;
            }
            else
            {
                tb.PreviewMouseLeftButtonUp -= SelectAll;
            }
        }

        // マウスクリック時の処理
        private static void SelectAll(object sender, RoutedEventArgs e)
        {
            // The cast is valid because SelectAll is only subscribed on TextBoxes.
            TextBox tb = (TextBox)sender;
            tb.SelectAll();
        }

    }
}
