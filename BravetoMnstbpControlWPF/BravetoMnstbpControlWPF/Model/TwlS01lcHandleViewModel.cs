/*
 * Per-device view model that turns raw readings into scaled values and feeds the graph lists, the
 * sampling file and the transfer-success statistics. AddVal scales each reading with the BoadParam
 * in BP and drops it if the same time and value was already seen among recent samples. Otherwise
 * it appends the sample to OADates, Dts and Vals, updates LastMeasuredVal and writes a line to the
 * file opened by SaveSamplingDataFilePath. AddVal_dummy keeps its own count and duplicate window
 * for unscaled values, without plotting or saving. ClearVal and ResetAnalizingData reset the lists
 * and the counters separately, so clearing the graph does not reset the success rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Threading;
using static BravetoMnstbpControlWPF.Model.CmdInfo;
using System.Windows;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Animation;

namespace BravetoMnstbpControlWPF.Model
{
    /// <summary>
    /// MDI子画面専用画面
    /// </summary>
    public class TwlS01lcHandleViewModel: ViewModelBase
    {
        /// <summary>
        /// Counts the duplicates that AddVal rejects. Because it is a float, the success-rate
        /// expression divides in floating point, so 10 received with 2 duplicates gives 0.8 instead
        /// of 0.
        /// </summary>
        private float cnt_duplica = 0;
        private float cnt_duplica_dummy = 0;


        #region メンバー
        byte _id;                 //ネットワークアドレスに相当する。0:接続なし 1-254
        BoadParam _BP;                     //本体基本パラメータ
        int _cnt_rcv = 0;                  // 受信したデバイスデータカウント
        int cnt_write_data = 0;                  // Write data to unit
        int _cnt_rcv_dummy = 0;                  // 受信したデバイスデータカウント
        float _transSucRate = 0;                // 伝送成功率
        float _transSucRate_dummy = 0;                // 伝送成功率
        bool _NotOnTransferTesting = true;          // 伝送テスト中

        bool _NextEnterRemote;          // 次のリードで取得した個体情報をGUIに反映する
        bool _NextStop;                 // 次の処理でストップする
        byte _stat_remote;              // リモートモードのステータス リモート画面部分の処理状態
        byte _stat_ui;                  // グラフ、シグナルランプ部分のUIの状態
        byte _stat_measure;             // 本体の測定状態 OFF:0 OUTBAND:1 INBAND:2
        int _remaining_num;        // 残り取得データ数
        byte _LQI;                       // テスト送信の受信品質
        string _saveSamplingDataFilePath;        // 保存先ファイルパス
        float _lastMeasuredVal;        // LastMeasuredVal

        int _lastMeasuredVal_dummy;        // LastMeasuredVal 0-255
        /// <summary>
        /// Writer for the sampling file. It is open only while SaveSamplingDataFilePath names a
        /// file that already existed when the path was set, and AddVal writes nothing while it is
        /// null.
        /// </summary>
        StreamWriter sw = null;
        Queue<SamplingData> preSamplingDatas;          // 重複判定用の直近サンプリングデータ
        Queue<SamplingData> preSamplingDatas_dummy;    // 重複判定用の直近サンプリングデータ ダミー値
        #endregion


        #region プロパティ

        public byte ID { get => _id; set => Set(ref _id,value); }
        public BoadParam BP { get => _BP; set => Set(ref _BP , value); }
        public  bool NextEnterRemote { get =>_NextEnterRemote; set => Set(ref _NextEnterRemote , value); }
        public  bool NextStop { get => _NextStop;  set => Set(ref _NextStop , value); }
        public  byte stat_remote { get => _stat_remote;  set => Set(ref _stat_remote , value); }
        public  byte stat_ui { get => _stat_ui;  set => Set(ref _stat_ui , value); }
        public  byte stat_measure { get => _stat_measure;  set => Set(ref _stat_measure , value); }
        public  int remaining_num { get => _remaining_num;  set => Set(ref _remaining_num , value); }
        public  byte LQI { get => _LQI;  set => Set(ref _LQI , value); }
        /// <summary>
        /// 保存ファイルのパス
        /// </summary>
        public  string SaveSamplingDataFilePath
        {
            get => _saveSamplingDataFilePath;
            set
            {
                // Set runs before the writer is swapped, so bound views see the new path even when
                // no file gets opened for it.
                Set(ref _saveSamplingDataFilePath, value);
                // 通知先のファイルを切り替え
                if (sw != null)
                {
                    // The previous file is closed and released before another one is opened, so at
                    // most one writer is held.
                    sw.Close();
                    sw.Dispose();
                    sw = null;
                }
                // A path that does not exist yet opens nothing, so the file must be created before
                // it is assigned. The writer appends in UTF-8 and keeps the earlier contents.
                if (File.Exists(_saveSamplingDataFilePath))
                {
                    sw = new StreamWriter(_saveSamplingDataFilePath, true, Encoding.UTF8);
                    // Each WriteLine reaches the file at once, so written lines do not wait on the
                    // finalizer's flush.
                    sw.AutoFlush = true;
                }
            }
        }

        public  float LastMeasuredVal { get => _lastMeasuredVal;  set => Set(ref _lastMeasuredVal , value); }
        public int LastMeasuredVal_dummy { get => _lastMeasuredVal_dummy;  set => Set(ref _lastMeasuredVal_dummy , value); }
        public ObservableCollection<SamplingData> TestDatas { get; set; }   // 生のサンプリングデータ
        public ObservableCollection<CalibData> CalibDatas { get; set; }     // 校正データ
        /// <summary>
        /// Dts, OADates and Vals grow together in AddVal and are cleared together, so index i in
        /// each list refers to the same sample.
        /// </summary>
        public List<DateTime> Dts { get; set; } = new List<DateTime>();// OADateのリスト、グラフ表示用
        public List<double> OADates { get; set; } = new List<double>();// OADateのリスト、グラフ表示用
        public List<double> Vals { get; set; } = new List<double>();    // sampledataのリスト、グラフ表示用
        public  int cnt_rcv { get => _cnt_rcv;  set => Set(ref _cnt_rcv , value); }
        public  int cnt_rcv_dummy { get => _cnt_rcv_dummy;  set => Set(ref _cnt_rcv_dummy , value); }
        public  float TransSucRate { get => _transSucRate;  set => Set(ref _transSucRate , value); }
        public  float TransSucRate_dummy { get => _transSucRate_dummy; set => Set(ref _transSucRate_dummy, value); }
        public  bool NotOnTransferTesting { get => _NotOnTransferTesting;  set => Set(ref _NotOnTransferTesting , value); }
        #endregion

        /// <summary>
        /// Synchronization is registered on these specific instances. A collection replaced later
        /// through the public setters would not be registered.
        /// </summary>
        public TwlS01lcHandleViewModel()
        {
            CalibDatas = new ObservableCollection<CalibData>();
            TestDatas = new ObservableCollection<SamplingData>();
            preSamplingDatas = new Queue<SamplingData>();
            preSamplingDatas_dummy = new Queue<SamplingData>();
            // Cross threadでもコレクションConbineを更新出来るようにする。
            BindingOperations.EnableCollectionSynchronization(OADates, new object());
            BindingOperations.EnableCollectionSynchronization(Vals, new object());
            BindingOperations.EnableCollectionSynchronization(TestDatas, new object());
            BindingOperations.EnableCollectionSynchronization(CalibDatas, new object());
            BindingOperations.EnableCollectionSynchronization(preSamplingDatas, new object());
            BindingOperations.EnableCollectionSynchronization(preSamplingDatas_dummy, new object());
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object. Exceptions from flushing or
        /// closing the writer are ignored so finalization does not throw.
        /// </summary>
        ~TwlS01lcHandleViewModel()
        {
            if (sw != null)
            {
                try
                {
                    sw.Flush();
                    sw.Close();
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// 通知されたサンプリングデータをビューモデルのリストに加える
        /// 
        /// </summary>
        /// <param name="t">serialDevice.csで放り込んだ読出し時刻</param>
        /// <param name="val">本体で読み取った値</param>
        public bool AddVal(DateTime t, int val)
        {
            // Without parameters no scaling is possible, so the reading is rejected without being
            // counted as received.
            if (BP == null)
            {
                return false;
            }
            // 受信カウント
            cnt_rcv++;

            #region　スケール計算のしまつ
            // Example: RawDataZero 1000 and RawDataNeg3 400 give e = -600. A reading of 400 gives
            // -600 * -3 / -600 = -3, then (-3 + offset) * gain. Readings at or above zero use the
            // RawDataPos3 span q the same way. A zero e or a non-positive q leaves the difference
            // unscaled.
            float cur_value = (float)val - BP.RawDataZero;
            float e = BP.RawDataNeg3 - BP.RawDataZero;
            float q = BP.RawDataPos3 - BP.RawDataZero;
            if (cur_value < 0f)
            {
                if (e != 0f)
                {
                    cur_value = cur_value * -3f / e;
                }
            }
            else
            {
                if (q > 0f)
                {
                    cur_value = cur_value * 3f / q;
                }
            }
            // Offset is added after span scaling and before gain: a scaled -3 with offset 1 and
            // gain 0.5 gives -1.
            cur_value += BP.offset;
            cur_value *= BP.gain;
            #endregion

            // 直前の値と伝送結果がまっったく同じならListに追加を行わない。リストメモリリーク防止
            // 40分経過時に値が更新されていなくて不自然な挙動を見せたということもあり
            var f = preSamplingDatas.FirstOrDefault(p => p.Time == t && p.Val == cur_value);
            if (f == null)
            {
                f = new SamplingData() { Time = t, Val = cur_value };
                // プロット対象の時刻、プロット対象の値です。
                OADates.Add(t.ToOADate());
                Dts.Add(t);
                Vals.Add(cur_value);
                LastMeasuredVal = cur_value;
                // _cnt_rcv was incremented above, so it is at least 1 here and the division is
                // defined.
                TransSucRate = (_cnt_rcv - cnt_duplica) / _cnt_rcv;
                preSamplingDatas.Enqueue(f);
                // Keeps the duplicate window at the 32 most recently accepted samples.
                if (preSamplingDatas.Count > 32)
                {
                    preSamplingDatas.Dequeue();
                }

                // ファイルが指定されていたら書き込む
                if (sw != null)
                {
                    // Writes one comma-separated line per accepted sample: the timestamp to the
                    // second, then the value with seven decimals.
                    sw.WriteLine(string.Format("{0:yyyy/MM/dd HH:mm:ss},{1:f7}", t, cur_value));
                }
                // Past 1000 points all three plot lists are emptied at once rather than trimmed,
                // so the graph starts over. The duplicate window and the file are left untouched.
                if (OADates.Count > 1000)
                {
                    OADates.Clear();
                    Vals.Clear();
                    Dts.Clear();
                }
                return true;
            }
            else
            {
                // A repeat lowers TransSucRate: 5 received with 1 duplicate gives (5 - 1) / 5 =
                // 0.8.
                cnt_duplica++;
                TransSucRate = (_cnt_rcv - cnt_duplica) / _cnt_rcv;
                return false;
            }
        }

        /// <summary>
        /// Same duplicate bookkeeping as AddVal, but for raw values: no BP check, no scaling, no
        /// plot lists or file, and a 64-entry window. The int val is stored as a float in
        /// SamplingData and compared as a float.
        /// </summary>
        public bool AddVal_dummy(DateTime t, int val)
        {
            // 受信カウント
            ++cnt_rcv_dummy;
            // OADate値＆VAL値がぴったり同じでなければサンプリングデバイスへのデータ受け渡しを行う ダミー値
            var f = preSamplingDatas_dummy.FirstOrDefault(p => p.Time == t && p.Val == val);
            if (null == f)
            {
                f = new SamplingData() { Time = t, Val = val };

                // プロット対象の値です。
                LastMeasuredVal_dummy = val;
                // cnt_rcv_dummy was incremented above, so the divisor is at least 1.
                TransSucRate_dummy = (_cnt_rcv_dummy - cnt_duplica_dummy) / _cnt_rcv_dummy;
                preSamplingDatas_dummy.Enqueue(f);
                if (preSamplingDatas_dummy.Count > 64)
                {
                    preSamplingDatas_dummy.Dequeue();
                }
                return true;
            }
            else
            {
                cnt_duplica_dummy++;
                TransSucRate_dummy = (_cnt_rcv_dummy - cnt_duplica_dummy) / _cnt_rcv_dummy;
                return false;
            }
        }

        /// <summary>
        /// Empties the plot lists and the duplicate window but not the counters, so TransSucRate
        /// keeps its history. A sample seen before clearing is accepted again afterwards.
        /// </summary>
        public void ClearVal()
        {
            if (OADates != null)
            {
                OADates.Clear();
                Vals.Clear();
                Dts.Clear();
                preSamplingDatas.Clear();
            }
        }
        public void ClearVal_dummy()
        {
            if (preSamplingDatas_dummy != null)
            {
                preSamplingDatas_dummy.Clear();
            }
        }

        /// <summary>
        /// 伝送解析用のデータを初期化
        /// </summary>
        public void ResetAnalizingData()
        {
            // Resets only AddVal's counters, through their fields, so no PropertyChanged is raised
            // for cnt_rcv. TransSucRate keeps its value until the next AddVal recomputes it, and
            // the dummy counters are untouched.
            cnt_duplica = 0;
            _cnt_rcv = 0;
        }

        /// <summary>
        /// Runs func on the application's dispatcher. If already on that thread it calls func
        /// directly; otherwise it uses a synchronous Invoke followed by DoEvents, so pending UI
        /// work is processed before returning. Without a current Application it does nothing.
        /// </summary>
        private void executeDispacherContext(Action func)
        {
            var dis = System.Windows.Application.Current?.Dispatcher;
            if (dis == null) return;

            if (dis.CheckAccess())
            {
                func();
            }
            else
            {
                dis.Invoke(() =>
                {
                    func();
                    DoEvents();
                });
            }
        }

        /// <summary>
        /// Pushes a nested frame that ends when a Background-priority callback runs, so work queued
        /// at higher priorities is processed first. Inside executeDispacherContext's Invoke,
        /// Dispatcher.CurrentDispatcher is the application's dispatcher.
        /// </summary>
        private void DoEvents()//メッセージキューにある全てのメッセージを処理する。
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherOperationCallback callback =
               delegate (object obj)
               {
                   ((DispatcherFrame)obj).Continue = false;
                   return null;
               };
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, callback, frame);
            Dispatcher.PushFrame(frame);
        }

    }
}
