using System;
using System.Collections.Generic;

namespace TorriVo
{
    /// <summary>
    /// タイムスタンプ付き測定値
    /// </summary>
    public class TimeStampedADVal 
    {
        /// <summary>
        /// タイムスタンプ
        /// </summary>
        public DateTime Dt { get; set; }

        /// <summary>
        /// OLEオートメーション日付形式の時間値
        /// </summary>
        public double OADate { get; set; }

        /// <summary>
        /// 浮動小数値の測定値
        /// </summary>
        public Int32 FloatADVal { get; internal set; }

        /// <summary>
        /// 整数の測定値
        /// </summary>
        public Int32 ADVal { get; internal set; }
    }
    /// <summary>
    /// ADバッファ受信イベント用
    /// </summary>
    public class ADValBufferDataRecievedEventArgs
    {
        /// <summary>
        /// 測定対象のTWLのID。
        /// </summary>
        public byte ID { get; set; }
        /// <summary>
        /// タイムスタンプ付き測定値。
        /// </summary>
        public List<TimeStampedADVal> TimeStampedADVals { get; set; }
    }

    /// <summary>
    /// 子機からデータ到着イベント用
    /// </summary>
    public class DataArrivedFromChildUnitEventArgs
    {
        /// <summary>
        /// 測定対象のTWLのID。
        /// </summary>
        public byte ID { get; set; }
        /// <summary>
        /// 子機からの電波状態(取得できていない場合(ORIGIN_SINGLEやETERNAL等一方通行の場合)には0を返す)
        /// </summary>
        public byte LQI { get; set; }
    }

}
