/*
 * Modal Yes/No dialog that shows the given text and records the answer in CheckResult, which
 * callers read after ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BravetoMnstbpControlWPF.window
{
    /// <summary>
    /// ConfirmWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ConfirmWindow : System.Windows.Window
    {
        // はい・いいえチェック結果
        public Boolean CheckResult { get; set; }

        public ConfirmWindow(string msg)
        {
            InitializeComponent();
            // False by default, so closing the window without a button counts as No.
            this.CheckResult = false;
            this.lb_msg.Content = msg;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.CheckResult = true;
            this.Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.CheckResult = false;
            this.Close();
        }
    }
}
