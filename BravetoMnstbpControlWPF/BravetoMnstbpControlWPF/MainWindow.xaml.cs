/*
 * Turns MVVM Light messages into UI: the constructor registers one handler per message type, and
 * each handler shows a dialog or redraws the chart, then answers through the callback carried in
 * the message. Confirmation and error dialogs go through executeDispacherContext so they run on
 * the UI thread, while the file and folder pickers open on whichever thread delivers the message.
 * The chart handler queues its work with BeginInvoke and plots values against OLE Automation
 * dates.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using BravetoMnstbpControlWPF.survices;
using ScottPlot;
using System.Windows.Media.TextFormatting;
using Elysium;
using static System.Net.Mime.MediaTypeNames;
using Image = System.Windows.Controls.Image;
using System.Diagnostics;
using Debug = System.Diagnostics.Debug;
using System.Xml.Schema;
using BravetoMnstbpWpf;

namespace BravetoMnstbpControlWPF
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Elysium.Controls.Window
    {

        public MainWindow()
        {
            InitializeComponent();

            // 確認ダイアログ
            Messenger.Default.Register<ConfirmMessage>(this, confirm);
            // エラーダイアログ
            Messenger.Default.Register<ErrorMessage>(this, alart);
            //  保存ファイル作成ダイアログmessenger
            Messenger.Default.Register<CreateNewFileDialogMessage>(this, createNewFileDialog);
            //  ファイル選択ダイアログmessenger
            Messenger.Default.Register<SelectFileDialogMessage>(this, selectFileDialog);

            // ディレクトリ選択ダイアログ
            Messenger.Default.Register<DirectoryDialogMessage>(this, showDirectoryDialog);

            // 計測区切表示
            Messenger.Default.Register<DrawGraphMessage>(this, drawGraph);
        }

        /// <summary>
        /// 保存ファイル作成ダイアログ
        /// </summary>
        /// <param name="msg"></param>
        private void createNewFileDialog(CreateNewFileDialogMessage msg)
        {

            // ファイル説明ダイアログ
            var dialog = new SaveFileDialog();
            dialog.Title = "ファイル名を入力してください.";
            // The suggested name is the current local time as 14 digits, year through second,
            // followed by .csv.
            dialog.FileName = DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv";

            // ファイル参照ダイアログを表示
            var result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool; a cancelled or closed dialog gives false, so the
            // callback is not called and the sender gets no reply.
            if (result == true)
            {
                msg.Callback(true, dialog.FileName);
            }

        }

        /// <summary>
        /// ファイル選択ダイアログ
        /// </summary>
        /// <param name="msg"></param>
        private void selectFileDialog(SelectFileDialogMessage msg)
        {
            // ファイル説明ダイアログ
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "保存先ファイルを選択してください.";
            // Each filter entry is a label and a pattern list separated by a bar; the first entry
            // matches .csv in either case, the second any file.
            dialog.Filter = @"CSV(*.csv;*.CSV)|*.csv;*.CSV|すべてのファイル(*.*)|*.*";

            // ファイル参照ダイアログを表示
            var result = dialog.ShowDialog();

            if (result == true)
            {
                msg.Callback(true, dialog.FileName);
            }
        }


        /// <summary>
        /// Messenger ConfirmMessage 確認ダイアログ
        /// 使い方
        /// MessengerHelper.Instance().Send(new ConfirmMessage(true, "ダイアログメッセージ",
        ///     (confirmFlg)=> {
        ///        // はい・いいえの時の処理
        /// }));
        /// </summary>
        /// <param name="msg"></param>
        private void confirm(ConfirmMessage msg)
        {
            // The callback is read before dispatching; a null callback still shows the dialog but
            // reports nothing.
            ConfirmMessage.ConfirmMessageCallbackHandler callbackFunc = msg.Callback;

            executeDispacherContext(() =>
            {
                BravetoMnstbpControlWPF.window.ConfirmWindow confirm = new BravetoMnstbpControlWPF.window.ConfirmWindow(msg.DialogMessage);

                // 処理の実行結果をコールバックする
                confirm.ShowDialog();
                // CheckResult stays false unless Yes was pressed, so closing the window any other
                // way reads as No.
                bool result = confirm.CheckResult;
                if (callbackFunc != null)
                {
                    callbackFunc(result);
                }
            });
        }

        /// <summary>
        /// Messenger ErrorMessage エラーダイアログ
        /// 使い方
        /// MessengerHelper.Instance().Send(new ErrorMessage("ダイアログメッセージ"));
        /// </summary>
        /// <param name="msg">ダイアログメッセージ</param>
        private void alart(ErrorMessage msg)
        {
            executeDispacherContext(() =>
            {
                BravetoMnstbpControlWPF.window.ErrorWindow error = new BravetoMnstbpControlWPF.window.ErrorWindow(msg.DialogMessage);
                error.lb_msg.Content = msg.DialogMessage;
                error.ShowDialog();
            });

        }

        /// <summary>
        /// ディレクトリ選択ダイアログ
        /// </summary>
        /// <param name="msg"></param>
        private void showDirectoryDialog(DirectoryDialogMessage msg)
        {
            // The message text is passed as the dialog title, and IsFolderPicker makes the dialog
            // choose folders instead of files.
            var showDirectoryDialog = new CommonOpenFileDialog(msg.DialogMessage);
            showDirectoryDialog.IsFolderPicker = true;

            // ディレクトリ参照ダイアログを表示
            showDirectoryDialog.InitialDirectory = msg.InitialDirPath;
            var result = showDirectoryDialog.ShowDialog();

            // Only an Ok result with a non-null callback reports the chosen path; cancelling
            // produces no call.
            if (result == CommonFileDialogResult.Ok)
            {
                if (msg.Callback != null)
                {
                    msg.Callback(showDirectoryDialog.FileName);
                }
            }

        }

        /// <summary>
        /// ディスパッチャのスレッドに処理を預ける
        /// </summary>
        /// <param name="func"></param>
        private void executeDispacherContext(Action func)
        {
            // Without a running Application there is no dispatcher, and func is dropped without
            // running.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;

            if (dispatcher is null)
                return;

            // On the UI thread the action runs inline, so a modal dialog blocks the caller until
            // it closes.
            if (dispatcher.CheckAccess())
            {
                func();
                
            }
            else
            {
                // From another thread Invoke blocks the sender until the action, modal dialog
                // included, has finished, so the answer is ready when it returns; DoEvents then
                // drains the queue once.
                dispatcher.Invoke(() =>
                {
                    func();
                    DoEvents();
                });
            }

        }

        /// <summary>
        /// フレームを進める処理
        /// MessageBox実行を待つ必要が無いため採用。
        /// 処理が実行できずにいる時に1フレーム進めることにより、処理を実行できるようになる。
        /// </summary>
        private void DoEvents()
        {
            // Pushes a nested message loop that ends when a Background-priority callback clears
            // Continue, so all queued work of higher priority, such as rendering and input, runs
            // first.
            var frame = new DispatcherFrame();
            var callback = new DispatcherOperationCallback(obj =>
            {
                ((DispatcherFrame)obj).Continue = false;
                return null;
            });
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, callback, frame);
            Dispatcher.PushFrame(frame);
        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            initPlot();
        }

        private void DataGrid_SelectionChanged()
        {
        }
        /// <summary>
        /// 区切り表示用のデータ明示
        /// </summary>
        private void initPlot()
        {

        }

        private void drawGraph(DrawGraphMessage msg)
        {
            // BeginInvoke queues the drawing and returns at once, so the sender never waits for
            // the chart.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                WpfPlot1.Plot.Clear();

                var handle = msg.twlS01lcHandleViewModel;

                // A null handle, a null date list or an empty date list ends the drawing with
                // nothing plotted.
                if (handle is null || handle.OADates is null || !(handle.OADates.Count > 0))
                {
                    return;
                }

                double[] adDateRawArray = handle.OADates.ToArray();
                double[] valsRawArray = handle.Vals.ToArray();

                // X and Y must pair one to one; for example 10 dates and 9 values draws nothing.
                if (Enumerable.Count(adDateRawArray) != Enumerable.Count(valsRawArray))
                {
                    return;
                }

                // X values are OLE Automation dates, days stored as doubles, which
                // DateTimeFormat(true) turns into date and time tick labels.
                var scatterPlot = WpfPlot1.Plot.AddScatter(adDateRawArray, valsRawArray, label: "値");
                WpfPlot1.Plot.XAxis.TickLabelFormat("yyyy/MM/dd\nHH:mm:ss", true);
                WpfPlot1.Plot.XAxis.DateTimeFormat(true);
                // A marker size of 0 hides the points so only the connecting line shows.
                scatterPlot.MarkerSize = 0;

                WpfPlot1.Refresh();
            }));
        }


    }

}
