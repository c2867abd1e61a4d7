/*
 * Holds one device's parameter set as bindable properties, and each setter goes through
 * MvvmLight's Set, which stores the value and raises PropertyChanged only when it differs from the
 * current one. TwlS01lcHandleViewModel.AddVal reads RawDataZero, RawDataPos3, RawDataNeg3, offset
 * and gain from this object to scale raw readings, so those five values decide every plotted and
 * saved value.
 */
using GalaSoft.MvvmLight;
using System.Text.Json.Serialization;

namespace BravetoMnstbpControlWPF.Model
{
    /// <summary>
    /// デバイスモデルビュー
    /// </summary>
    public class BoadParam:  ViewModelBase
    {
        private uint _appid;
        private byte _ch;
        private byte _hRetry;
        private byte _pwrTr;
        private byte _dspslp;
        private byte _led;               //offset byte / ext_led
        private byte _ponrem;            // low power mode（0:not change 1:onset 2:remote mode）
        private byte _remslp;           // wake-up/deep-sleep automatic transition intervals in remote mode
        private byte _cntrst;            //アラーム検出時の積算データリセット（1:active）
        private byte _mode;
        private byte _tDiscardH;            //測定値シャットダウン時間
        private uint _mRateH;
        private uint _tRateH;
        private byte _tDiscardL;        //コマンド送受信シャットダウン時間
        private uint _mRateL;
        private uint _tRateL;
        /// <summary>
        /// LocalConst holds the allowed ranges for sRetry and rcrlim; these setters store any byte
        /// without checking them.
        /// </summary>
        private byte _sRetry = 0;
        private byte _rcrlim = 0;
        /// <summary>
        /// AddVal adds offset after span scaling and before multiplying by gain, so offset is in
        /// scaled units; the default 0 has no effect.
        /// </summary>
        private float _offset = 0;
        /// <summary>
        /// The default 1 leaves the scaled reading unchanged; gain 2 turns a scaled 1.5 with offset
        /// 0.5 into 4.
        /// </summary>
        private float _gain = 1.0f;
        private string _unit;
        /// <summary>
        /// AddVal maps this raw count to zero and measures every reading as a difference from it.
        /// </summary>
        private int _rawDataZero;
        /// <summary>
        /// AddVal maps this raw count to +3 before offset and gain, but only scales with it when it
        /// is greater than RawDataZero.
        /// </summary>
        private int _rawDataPos3;
        /// <summary>
        /// AddVal maps this raw count to -3 for readings below RawDataZero; if it equals
        /// RawDataZero, negative differences stay unscaled.
        /// </summary>
        private int _rawDataNeg3;

        /// <summary>
        /// Fields keep their initializer or default values, so Unit starts as null.
        /// </summary>
        public BoadParam()
        {
        }
        public uint Appid { get => _appid; set => Set(ref _appid, value); }
        public byte ch
        {
            get { return _ch; }
            set
            {
                Set(ref _ch, value);
            }
        }
        public byte hRetry { get => _hRetry; set => Set(ref _hRetry, value); }
        public byte pwrTr
        {
            get { return _pwrTr; }
            set
            {
                Set(ref _pwrTr, value);
            }
        }
        public byte dspslp
        {
            get { return _dspslp; }
            set
            {
                Set(ref _dspslp, value);
            }
        }
        public byte led { get => _led; set => Set(ref _led, value); }
        public byte ponrem { get => _ponrem; set => Set(ref _ponrem, value); }
        public byte remslp { get => _remslp; set => Set(ref _remslp, value); }
        public byte cntrst
        {
            get { return _cntrst; }
            set
            {
                Set(ref _cntrst, value);
            }
        }
        public byte mode { get => _mode; set => Set(ref _mode, value); }
        public byte tDiscardH { get => _tDiscardH; set => Set(ref _tDiscardH, value); }
        public uint mRateH { get => _mRateH; set => Set(ref _mRateH, value); }
        public uint tRateH { get => _tRateH; set => Set(ref _tRateH, value); }
        public byte tDiscardL { get => _tDiscardL; set => Set(ref _tDiscardL, value); }
        public uint mRateL { get => _mRateL; set => Set(ref _mRateL, value); }
        public uint tRateL { get => _tRateL; set => Set(ref _tRateL, value); }
        public byte sRetry { get => _sRetry; set => Set(ref _sRetry, value); }
        public byte rcrlim { get => _rcrlim; set => Set(ref _rcrlim, value); }
        public float offset { get => _offset; set => Set(ref _offset, value); }
        public float gain { get => _gain; set => Set(ref _gain, value); }
        public string Unit
        {
            get { return this._unit; }
            set { Set(ref this._unit, value); }
        }
        public int RawDataZero { get => _rawDataZero; set => Set(ref _rawDataZero , value); }
        public int RawDataPos3 { get => _rawDataPos3; set => Set(ref _rawDataPos3 , value); }
        public int RawDataNeg3 { get => _rawDataNeg3; set => Set(ref _rawDataNeg3 , value); }
    }
}
