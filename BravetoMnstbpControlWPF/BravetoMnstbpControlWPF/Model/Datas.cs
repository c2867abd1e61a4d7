/*
 * Small model types shared by the view models: a timestamped sample, a calibration pair that can
 * hold empty cells, limits for the retry settings, the parent unit's reported identity, and
 * send/receive timing settings. SystemSetting derives from WirelessLoadcell.InifleAccess and marks
 * each of its settings with Inifiling(true) and the "SendReceive" section name.
 */
using GalaSoft.MvvmLight;
using System;
using System.Text.Json.Serialization;
using BravetoMnstbpControlWPF.Model;

namespace BravetoMnstbpControlWPF.Model
{
    /// <summary>
    /// One sample. TwlS01lcHandleViewModel matches both Time and Val exactly to detect repeated
    /// transmissions.
    /// </summary>
    public class SamplingData
    {
        public DateTime Time { get; set; }
        public float Val { get; set; }
    }

    public class CalibData : ViewModelBase
    {
        /// <summary>
        /// Nullable, so a calibration row can have no input or no output yet. Changes raise
        /// PropertyChanged through Set.
        /// </summary>
        private int? _inputVal ;
        private float? _outputVal;
        public int? InputVal { get => _inputVal;  set => Set(ref _inputVal , value); }
        public float? OutputVal { get => _outputVal; set => Set(ref _outputVal, value); }
    }


    /// <summary>
    /// ローカル定数
    /// アプリケーション独自の制約、UI,条件固有のもの
    /// </summary>
    public class LocalConst
    {
        /// <summary>
        /// リトライ回数設定　下限
        /// </summary>
        public const int MIN_sRetry = 0;
        /// <summary>
        /// リトライ回数設定　上限
        /// </summary>
        public const int MAX_sRetry = 9;
        /// <summary>
        /// 送信試行回数設定　下限
        /// </summary>
        public const int MIN_rcrlim = 1;
        /// <summary>
        /// 送信試行回数設定　上限
        /// </summary>
        public const int MAX_rcrlim = 9;

        /// <summary>
        /// コマンド送信最大試行回数
        /// </summary>
        public const int MAX_CMD_SEND_RETRY = 10;
    }

    /// <summary>
    /// 受信情報
    /// </summary>
    public class ParentUnit: ViewModelBase
    {
        /// <summary>
        /// Identity reported by the parent unit. Each setter raises PropertyChanged only when the
        /// value changes.
        /// </summary>
        private string _Ver;
        private uint _SID;
        private uint _APP_ID;
        private byte _CH;
        public string Ver { get => _Ver; set => Set(ref _Ver , value); }
        public  uint SID { get => _SID;  set => Set(ref _SID , value); }
        public uint APP_ID { get => _APP_ID;  set => Set(ref _APP_ID , value); }
        public byte CH { get => _CH;  set => Set(ref _CH , value); }
    }

    public class SystemSetting : WirelessLoadcell.InifleAccess
    {
        /// <summary>
        /// The initializer values stay in effect until the properties are assigned. These plain
        /// setters raise no change notification, unlike the ViewModelBase types above.
        /// </summary>
        private int _timesRetry = 5;
        [WirelessLoadcell.Inifiling(true), WirelessLoadcell.Section("SendReceive")]
        public int TimesRetry { get => this._timesRetry; set => this._timesRetry = value; }


        private int _spanRetry = 500;
        [WirelessLoadcell.Inifiling(true), WirelessLoadcell.Section("SendReceive")]
        public int SpanRetry { get => this._spanRetry; set => this._spanRetry = value; }
        private int _checkSpan = 100;
        [WirelessLoadcell.Inifiling(true), WirelessLoadcell.Section("SendReceive")]
        public int CheckSpan { get => this._checkSpan; set => this._checkSpan = value; }
        private int _spanRetrySearchChild = 500;
        [WirelessLoadcell.Inifiling(true), WirelessLoadcell.Section("SendReceive")]
        public int SpanRetrySearchChild { get => this._spanRetrySearchChild; set => this._spanRetrySearchChild = value; }
        private int _checkSpanSearchChild = 100;
        [WirelessLoadcell.Inifiling(true), WirelessLoadcell.Section("SendReceive")]
        public int CheckSpanSearchChild { get => this._checkSpanSearchChild; set => this._checkSpanSearchChild = value; }
    }
}
