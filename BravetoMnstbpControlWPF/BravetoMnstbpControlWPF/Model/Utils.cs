/*
 * Formats bytes as 0X-prefixed hex pairs: {0x01, 0xAB} becomes "01-AB", then "01 0XAB", then "0X01
 * 0XAB".
 */
using System;
using System.Windows.Controls;


namespace BravetoMnstbpControlWPF.Model
{
    public class Utils
    {

        /// <summary>
        /// バイト型配列を16進数の文字列で返す
        /// </summary>
        /// <param name="bytes">1byteの配列</param>
        /// <returns string>0X01 0X02...</returns>
        public static string ByteAr2Str(byte[] bytes)
        {
            // An empty array gives an empty string here, so the method returns "0X" alone.
            string com_msg = BitConverter.ToString(bytes);
            com_msg = com_msg.Replace("-", " 0X");
            com_msg = "0X" + com_msg;
             return com_msg;
        }
    }
}
