using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace TorriVo
{
    public static class TweliteCommand
    {
        /// <summary>
        /// 設定コマンド
        /// </summary> 
        public const byte DBCMD_SETTING = 0xF2;
        
        /// <summary>
        /// 設定レジスタの読み出し
        /// </summary>
        public const byte DBCMD_GET = 0xF3;

        public const byte DBCMD_CLRRST = 0xFD;

        /// <summary>
        /// 設定の書き込み + データ保持から再起動
        /// </summary>
        public const byte DBCMD_SAVERST  = 0xFE;


        public const byte DBCMD_RST = 0xFF;

        //メッセージへの追加コマンド

        /// <summary>
        /// アプリケーションIDの設定
        /// </summary>
        public const byte DBCMD_SETTING_TYPE_APPID = 0x00;

        /// <summary>
        /// チャネルの設定
        /// </summary>
        public const byte DBCMD_SETTING_TYPE_CH = 0x01;

        /// <summary>
        /// 無線出力設定
        /// </summary>
        public const byte DBCMD_SETTING_TYPE_PWR = 0x02;

        /// <summary>
        /// デバイスID設定
        /// </summary>
        public const byte DBCMD_SETTING_TYPE_ID = 0x03;

        /// <summary>
        /// UART-MODE設定
        /// </summary>
        public const byte DBCMD_SETTING_TYPE_UARTMODE = 0x06;

        /// <summary>
        /// UART-RATE設定
        /// </summary>
        public const byte DBCMD_SETTING_TYPE_UARTRATE = 0x07;


        #region Utility

        /// <summary>
        /// 送信パケットの生成
        /// </summary>
        /// <param name="data_part"></param>
        /// <param name="size_data_part"></param>
        public static byte[] generate_packet(byte[] data_part,int size_data_part)
        {
            // 送信パケット(バイナリ MONOSTICK/BP40_Sample/BP40_Sample/Source/sample1.cppのフォーマットに即しています)
            // pos   0: fix 0xA5
            // pos   1: fix 0x5A
            // pos   2: 0x80 | データ長 >> 8
            // pos   3: データ長 & 0xFF
            // pos 4...: データ部分
            // pos   n: チェックサム
            int size = size_data_part + 5;
            // Frame is 4 header bytes, the payload and 1 checksum byte, so a 7-byte payload yields
            // a 12-byte frame.
            byte[] packet = new byte[size];

            packet[0] = 0xA5;
            packet[1] = 0x5A;
            // High length byte always has bit 7 set; a 7-byte payload gives 0x80, 0x07. Lengths of
            // 0x8000 or more no longer fit this encoding.
            packet[2] = (byte)(0xFF & (0x8000 + size_data_part) >> 8);
            packet[3] = (byte)(0xFF & (0x8000 + size_data_part));
            
            // Checksum is the XOR of the payload bytes only, not the header or length; an empty
            // payload gives 0x00.
            byte checksum = 0x0;
            // size_data_part must not exceed data_part.Length, or the loop throws
            // IndexOutOfRangeException.
            for (int ii = 0; ii < size_data_part; ii++)
            {
                checksum = (byte)(checksum ^ data_part[ii]);
                packet[4 + ii] = data_part[ii];
            }
            packet[size - 1] = checksum;
            return packet;
        }

        /// <summary>
        /// 指定タイプの設定コマンドの生成(byte配列)
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// [備考] 特に設定を行わない場合は langビットで値を指定する。
        /// </remarks>
        public static byte[] setting_command(
              byte type_com         /// <param name="type_com">0xF2=DBCMD_SETTING 0xF3=DBCMD_GET 0xFD=DBCMD_CLRRST 0xFE=DBCMD_SAVERST 0xFF=DBCMD_RST</param>
            , byte type_setting     /// <param name="type_setting">設定/読み出しの場合のみ有効</param>
            , uint  param           /// <param name="param"></param>
                                    /// setting時 uint8_t type param param param param ....   param = param[i] << (8*i)
                                    ///   type = 0    APPID        lang=*filler/vで指定
                                    ///   type = 1    CH           lang=*filler/vで指定
                                    ///   type = 2    POWER        POW_OUTPUT<<8 | POW_INDEX
                                    ///   type = 3    Local-ID     id_local
                                    ///   type = 6    UART-MODE    lang=*filler/vで指定
                                    ///   type = 7    UART-RATE    lang= 9600, 38400, 115200
                                    ///   get時  lang=*filler/vで指定
                                    ///   clrrst時 lang=*filler/vで指定
                                    ///   save時  lang=*filler/vで指定
                                    ///   rst時  lang=*filler/vで指定
        ) {

            // Length counter is a byte and the buffer is 64 bytes; the longest command built here
            // is 7 bytes.
            byte size = 0;
            byte[] settingSerializer = new byte[64];
            // Every command starts with 0xDB followed by the command code.
            settingSerializer[size++] = 0xDB;
            settingSerializer[size++] = type_com;

            switch (type_com)
            {
                case DBCMD_SETTING:
                    settingSerializer[size++] = type_setting;
                    switch (type_setting)
                    {
                        case DBCMD_SETTING_TYPE_APPID:      ///アプリIDの設定
                        case DBCMD_SETTING_TYPE_CH:         ///チャネルの設定
                        // These types take four bytes, most significant first, so 0x00009600 is
                        // sent as 00 00 96 00.
                        case DBCMD_SETTING_TYPE_UARTRATE: 
                            settingSerializer[size++] = (byte)(0xFF & (param >> 24));             
                            settingSerializer[size++] = (byte)(0xFF & (param >> 16));
                            settingSerializer[size++] = (byte)(0xFF & (param >> 8));
                            settingSerializer[size++] = (byte)(0xFF & (param));
                            break;
                        case DBCMD_SETTING_TYPE_PWR:        ///無線出力設定
                            // Power sends only the low 16 bits, high byte first; higher bits of
                            // param are dropped.
                            settingSerializer[size++] = (byte)(0xFF & (param >>  8));
                            settingSerializer[size++] = (byte)(0xFF & (param));
                            break;
                        case DBCMD_SETTING_TYPE_ID:         ///デバイスID
                        case DBCMD_SETTING_TYPE_UARTMODE:   ///UART-MODE設定
                            // Device ID and UART mode send only the lowest byte of param.
                            settingSerializer[size++] = (byte)(0xFF & (param));
                            break;
                        // An unknown setting type still emits 0xDB, 0xF2 and the type byte, with
                        // no value bytes.
                        default:
                            break;
                    }
                    break;
                case DBCMD_GET:
                    settingSerializer[size++] = type_setting;
                    break;
                // Save, clear and reset commands are just 0xDB and the command code; type_setting
                // and param are ignored.
                case DBCMD_SAVERST:
                case DBCMD_CLRRST:
                case DBCMD_RST:
                    break;
                default:
                    break;
            }
            // Returns only the bytes written, so the result length is 2 to 7 bytes.
            return settingSerializer.Take(size).ToArray();
        }

        #endregion

    }
}
