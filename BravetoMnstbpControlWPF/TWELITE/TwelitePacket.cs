/*
 * Frames a payload for sending by prefixing a four-byte header and appending an XOR checksum.
 */
using System;

namespace TWELITE {
    public class TwelitePacket
    {

        /// <summary>
        /// バージョン 0x0318 アプリケーションロジック部の生成
        /// </summary>
        /// <param name="data_part">パケットのアプリケーションロジック部のみの
        ///    バイト配列の部分列</param>
        /// <returns>パケットのアプリケーションロジック部のみのバイト配列の部分列より、
        ///    チェックサムを加えたバイト配列を作る。</returns>
        public static byte[] Generate (byte[] data_part)
        {
            int length = data_part.Length;
            byte[] param = new byte[4 + length+1];  // header(4), checksum(1)

            // 送信ロジックを組み立てる
			param[0] = 0xA5;		        // start tag 1
			param[1] = 0x5A;		        // start tag 2
			// The length goes big-endian with the top bit set: for a 3-byte payload, 0x8003 gives
			// 0x80 then 0x03.
			param[2] = (byte)((0x8000 + length) >> 8);
            param[3] = (byte)(0x8000 + length);

            Array.Copy(data_part, 0, param, 4, data_part.Length);

            // チェックサムを自動的に計算する
            byte chksum = data_part[0];
            // The checksum is the XOR of every payload byte, e.g. 01^02^03 = 00; an empty payload
            // throws at data_part[0].
            for (int i = 1; i < length; i++)
            {
                chksum ^= data_part[i];
            }
            param[4 + length] = chksum;

            return param;
        }
    }
}
