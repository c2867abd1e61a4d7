using System.Runtime.CompilerServices;

namespace TorriVo
{
    /// <summary>
    /// パースの状態定義：ヘッダ部
    /// </summary>
    internal enum STAT_PARSE_MSG_HEAD {
        /// <summary>
        /// ヘッダを待っている
        /// </summary>
        WAIT_HEADER_H = 0,

        /// <summary>
        /// Waits for the second header byte after the first has been seen.
        /// </summary>
        WAIT_HEADER_L = 1,

        /// <summary>
        /// パケットの長さ(0x80) + データ部長さ(>> 8)
        /// </summary>
        WAIT_PACK_LEN_H = 2,

        /// <summary>
        /// データ部長さ(& 0xff)
        /// </summary>
        WAIT_PACK_LEN_L = 3,
            
        /// <summary>
        /// Collects payload bytes until the count given by the two length bytes is reached.
        /// </summary>
        WAIT_DATA_PART = 4,

        /// <summary>
        /// データ部終了直後
        /// </summary>
        WAIT_CHECKSUM = 5,

        /// <summary>
        /// 受信終了
        /// </summary>
        WAIT_FOOTER = 6,

        /// <summary>
        /// Final state, after the footer, waiting for the line feed.
        /// </summary>
        WAIT_LINE_FEED = 7
    };

    /// <summary>
    /// データ部のパース処理
    /// </summary>
    internal enum STAT_PARSE_DATA_PART {        
        /// <summary>
        /// ID部の処理 // 応答ならここに端末ID
        /// </summary>
        WAIT_ID = 0,

        /// <summary>
        /// コマンドコード // 処理済み
        /// </summary>
        WAIT_CMD_CODE = 1,

        /// <summary>
        /// データ列 // 応答のここに応答結果入っている
        /// </summary>
        WAIT_DATA = 2
    }

}
