/*
 * Lays out the device's registers as byte offsets into two flat byte arrays, a hold register and a
 * data register, along with the function codes that read and write them. Each field has an offset
 * in HOLD_REGISTER_ADDR or DATA_REGISTER_ADDR and a byte count under the same name in the matching
 * LEN_ struct. The label arrays hold one entry per byte, so a field's offset plus its length is
 * the offset of the next field. The array lengths set the register sizes, and TwlS01lcHandle sizes
 * its DataRegister and HoldRegister arrays from them.
 */
namespace TorriVo
{
    public static class Constants
    {
        /// <summary>
        /// Hold register size in bytes, taken from the label array so size and labels cannot drift
        /// apart; it is 54 with the current labels. The cast keeps only the low 8 bits, so the
        /// array must stay at 255 entries or fewer.
        /// </summary>
        public static byte SIZE_HOLD_REGISTER() { return (byte)HoldRegisterContents.Length; }
        /// <summary>
        /// Data register size in bytes, 32 with the current labels, derived the same way and under
        /// the same 255-entry limit.
        /// </summary>
        public static byte SIZE_DATA_REGISTER(){ return (byte)DataRegisterContents.Length; }

        public const int RCV_TIMEOUT = 0;
        /// <summary>
        /// Pairs a read and a write code with each register set: 0x01 and 0x05 for the data
        /// register, 0x03 and 0x10 for the hold register.
        /// </summary>
        public struct FCODE
        {
            public const byte FCODE_READ_DATA_REGISTER   = 0x01;
            public const byte FCODE_READ_HOLD_REGISTER   = 0x03;
            public const byte FCODE_FORCE_DATA_REGISTER  = 0x05;
            public const byte FCODE_PRESET_HOLD_REGISTER = 0x10;
        }

        /// <summary>
        /// A multi-byte field covers its offset through offset plus its LEN_HOLD_REGISTER_CONTENT
        /// count minus one. For example, mRATEH at 15 with length 2 covers 15 and 16, so tRATEH
        /// starts at 17. Changing one length means shifting every later offset and the labels in
        /// HoldRegisterContents.
        /// </summary>
        public struct HOLD_REGISTER_ADDR
        {
            public const byte APP_ID        =  0;  /* sOTA使用時に、電波受信したいPINコードを指定するために使用。 */
            public const byte DEVICE_ID     =  4;  /* IDで設定し、1～255まで。本番時はago版により1～4を設定すること。sOTA機能によりワイヤレス通信の途中でTWLのコンフィグ変更をされたさいに変更したいIDを指定するために使用する */
            public const byte CH            =  5;  /* ZigBeeのチャンネル。Homeのみ1～6、RemoteとRemoteHomeは1～13。ワイヤレス通信はこれで使用するch以外でも可能だが、いけることを確認しているのはこちらで使用したchのみ。sOTA機能によりワイヤレス通信の途中でTWLのコンフィグ変更をされたさいに変更したいchを指定するために使用する */
            public const byte hRETRY        =  6;  /* Unicast設定により自動でHomeからRemoteにデータ送信される回数 */
            public const byte PWRTR         =  7; 
            public const byte DSPSLP        =  8; 
            public const byte LED           =  9; 
            public const byte PONREM        = 10; 
            public const byte REMSLP        = 11; 
            public const byte CNTRST        = 12; 
            public const byte MODE          = 13; 
            public const byte tDiscardH     = 14;
            public const byte mRATEH        = 15;
            public const byte tRATEH        = 17;
            public const byte tDiscardL     = 20;
            public const byte mRATEL        = 21;
            public const byte tRATEL        = 24;
            public const byte SRETRY        = 27;
            public const byte RCRLIM        = 28;
            /// <summary>
            /// USER_OFFSET and USER_GAIN take four bytes each (29 to 32 and 33 to 36) and UNIT
            /// takes eight (37 to 44), which puts RAW_DATA_ZERO at 45.
            /// </summary>
            public const byte USER_OFFSET   = 29;
            public const byte USER_GAIN     = 33;
            public const byte UNIT          = 37;
            public const byte RAW_DATA_ZERO = 45;  /* ゼロを測定したときの測定値。ユーザゲインを設定する際の計算で使用する。 */
            public const byte RAW_DATA_NEG3 = 48;  /*  -3.00msで測定したときの測定値。ユーザゲインを設定する際の計算で使用する。 */
            public const byte RAW_DATA_POS  = 51;  /*  3.00msで測定したときの測定値。ユーザゲインを設定する際の計算で使用する。 */
        }

        /// <summary>
        /// MEASUMRENT_RESPONSE at 2 spans four bytes, 2 to 5, labelled RESPONSE, RESPONSE_ID,
        /// NEXT_ENTER_REMOTE and NEXT_STOP, so TIME_STAMPED_AD_VALS follows at 6.
        /// </summary>
        public struct DATA_REGISTER_ADDR
        {
            public const byte CLR_ADVAL_BUF           = 0;
            public const byte START_MEASUREMNT        = 1;
            public const byte MEASUMRENT_RESPONSE     = 2;
            public const byte TIME_STAMPED_AD_VALS    = 6;
            public const byte AD_ON                   = 7;
            public const byte DISCARD_TIMES           = 8;
            public const byte AVERAGE_TIMES           = 9;
            public const byte AD_VAL_READY            = 10;
            public const byte AD_VAL                  = 11;
            public const byte TIME_REGISTER_SET       = 14;
            /// <summary>
            /// TIME_REGISTER and CURRENT_TIME take seven bytes each, 15 to 21 and 22 to 28. That
            /// leaves DUMMY_DATA, REBOOT and FACTORY_RESET as the last single bytes at 29 to 31.
            /// </summary>
            public const byte TIME_REGISTER           = 15;
            public const byte CURRENT_TIME            = 22;
            public const byte DUMMY_DATA              = 29;
            public const byte REBOOT                  = 30;
            public const byte FACTORY_RESET           = 31;
        }

        /// <summary>
        /// Byte counts use the DATA_REGISTER_ADDR names, except that the four-byte response is
        /// named MEASUREMENT_RESPONSE here. These counts are int, while the hold register counts
        /// are byte. They sum to 32.
        /// </summary>
        public struct LEN_DATA_REGISTER_CONTENT
        {
            public const int CLR_ADVAL_BUF           = 1;
            public const int START_MEASUREMNT        = 1;
            public const int MEASUREMENT_RESPONSE    = 4;
            public const int TIME_STAMPED_AD_VALS    = 1;
            public const int AD_ON                   = 1;
            public const int DISCARD_TIMES           = 1;
            public const int AVERAGE_TIMES           = 1;
            public const int AD_VAL_READY            = 1;
            public const int AD_VAL                  = 3;
            public const int TIME_REGISTER_SET       = 1;
            public const int TIME_REGISTER           = 7;
            public const int CURRENT_TIME            = 7;
            public const int DUMMY_DATA              = 1;
            public const int REBOOT                  = 1;
            public const int FACTORY_RESET           = 1;
        }

        /// <summary>
        /// The counts sum to 54, the number of HoldRegisterContents entries, so the last field,
        /// RAW_DATA_POS at 51, ends exactly at the register's end.
        /// </summary>
        public struct LEN_HOLD_REGISTER_CONTENT
        {
            public const byte APP_ID        = 4;
            public const byte DEVICE_ID     = 1;
            public const byte CH            = 1;
            public const byte hRETRY        = 1;
            public const byte PWRTR         = 1;
            public const byte DSPSLP        = 1;
            public const byte LED           = 1;
            public const byte PONREM        = 1;
            public const byte REMSLP        = 1;
            public const byte CNTRST        = 1;
            public const byte MODE          = 1;
            public const byte tDiscardH     = 1;
            public const byte mRATEH        = 2;
            public const byte tRATEH        = 3;
            public const byte tDiscardL     = 1;
            public const byte mRATEL        = 3;
            public const byte tRATEL        = 3;
            public const byte SRETRY        = 1;
            public const byte RCRLIM        = 1;
            public const byte USER_OFFSET   = 4;
            public const byte USER_GAIN     = 4;
            public const byte UNIT          = 8;
            public const byte RAW_DATA_ZERO = 3;
            public const byte RAW_DATA_NEG3 = 3;
            public const byte RAW_DATA_POS  = 3;
        }

        /// <summary>
        /// Index i labels HoldRegister[i]. A multi-byte field gets one label per byte with a [n]
        /// suffix, so adding a field means inserting as many entries as its length at its offset.
        /// </summary>
        public static string[] HoldRegisterContents = new string[]
        {
            "アプリケーションID[0]",
            "アプリケーションID[1]",
            "アプリケーションID[2]",
            "アプリケーションID[3]",
            "id",
            "ch",
            "hRetry",
            "pwrTr",
            "dspslp",
            "led",
            "ponrem",
            "remslp",
            "contrst",
            "mode",
            "tDiscardH",
            "mRateH[0]",
            "mRateH[1]",
            "tRateH[0]",
            "tRateH[1]",
            "tRateH[2]",
            "tDiscardL",
            "mRateL[0]",
            "mRateL[1]",
            "mRateL[2]",
            "tRateL[0]",
            "tRateL[1]",
            "tRateL[2]",
            "sRetry",
            "rcrlim",
            "user_offset[0]",
            "user_offset[1]",
            "user_offset[2]",
            "user_offset[3]",
            "user_gain[0]",
            "user_gain[1]",
            "user_gain[2]",
            "user_gain[3]",
            "unit[0]",
             "unit[1]",
            "unit[2]",
            "unit[3]",
            "unit[4]",
            "unit[5]",
            "unit[6]",
            "unit[7]",
            "raw_data_zero[0]",
            "raw_data_zero[1]",
            "raw_data_zero[2]",
            "raw_data_neg3[0]",
            "raw_data_neg3[1]",
            "raw_data_neg3[2]",
            "raw_data_pos3[0]",
            "raw_data_pos3[1]",
            "raw_data_pos3[2]"
        };
        
        /// <summary>
        /// Index i labels DataRegister[i]. Entries 2 to 5 split the four-byte response into parts
        /// in the same order as the MeasurementResponse properties.
        /// </summary>
        public static string[] DataRegisterContents = new string[]
        {
            "CLR_ADVAL_BUF",
            "START_MEASUREMNT",
            "RESPONSE",
            "RESPONSE_ID",
            "NEXT_ENTER_REMOTE",
	        "NEXT_STOP",
            "TIME_STAMPED_AD_VALS",
            "AD_ON",
            "DISCARD_TIMES",
            "AVERAGE_TIMES",
            "AD_VAL_READY",
            "AD_VAL[0]",
            "AD_VAL[1]",
            "AD_VAL[2]",
            "TIME_REGISTER_SET",
            "TIME_REGISTER[0]",
            "TIME_REGISTER[1]",
            "TIME_REGISTER[2]",
            "TIME_REGISTER[3]",
            "TIME_REGISTER[4]",
            "TIME_REGISTER[5]",
            "TIME_REGISTER[6]",
            "CURRENT_TIME[0]",
            "CURRENT_TIME[1]",
            "CURRENT_TIME[2]",
            "CURRENT_TIME[3]",
            "CURRENT_TIME[4]",
            "CURRENT_TIME[5]",
            "CURRENT_TIME[6]",
            "DUMMY_DATA",
            "REBOOT",
            "FACTORY_RESET"
        };
    }
}
