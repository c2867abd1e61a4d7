using System;

namespace TorriVo
{
    /// <summary>
    /// TWLクラスです。TWLに対するデータとその制御を記載するクラスです。
    /// TWLに対する操作はこのクラスを通すこととしてください。
    /// このクラス以後はデータと制御は独立性が崩れるため、データと制御は決別してください。
    /// </summary>
    public class TwlS01lcHandle
    {
        /// <summary>
        /// ID(どのチャンネルの電波が来たか判別するために使用する。.NET Micro FrameworkのRF2等ではIDが設定されているが、TWLからはIDは取得できない)
        /// </summary>
        public byte ID { get; set; }

        /// <summary>
        /// LQI(電波状態:これは.NET Micro FrameworkのRF2等ではLQIに値は入っているが、TWLからは入っていない)
        /// </summary>
        public byte LQI { get; set; }

        /// <summary>
        /// Low Rate計測の途中中断フラグ
        /// StopLowRateMeasurementが呼び出されている間はフラグが立つ。
        /// フラグが立っている間にMeasurementResponse.NextStopのコマンドを受けると、計測中断の表示が
        /// される。計測中断の表示がされたあとはこのフラグは倒され、
        /// フラグが倒されている間にMeasurementResponse.NextStopのコマンドを受けても計測中断の表示は挙げない。
        /// </summary>
        public Boolean ReserveStopLowRateMeasurement { get; set; }

        /// <summary>
        /// remote計測予約(remote計測を次回から行うように設定が変更されるとフラグが立つ。)
        /// </summary>
        public Boolean ReserveNextEnterRemote { get; set; }

        /// <summary>
        /// データレジスタ
        /// </summary>
        public byte[] DataRegister = new byte[Constants.DataRegisterContents.Length];

        /// <summary>
        /// ホールドレジスタ
        /// </summary>
        public byte[] HoldRegister = new byte[Constants.HoldRegisterContents.Length];
    }
}
