/*
 * Modal error dialog that shows the given text in lb_msg and closes when its single button is
 * clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace BravetoMnstbpControlWPF.window
{
    /// <summary>
    /// ErrorWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ErrorWindow : System.Windows.Window
    {

        public ErrorWindow(string msg)
        {
            InitializeComponent();

            this.lb_msg.Content = msg;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
