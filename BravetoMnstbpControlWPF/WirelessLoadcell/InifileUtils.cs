/*
 * Declares the Win32 profile functions used to read and write ini file keys.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace WirelessLoadcell
{
    public class InifileUtils
    {
       
        #region >>> Import For Ini<<<
        /// <summary>
        /// Copies the value, or lpDefault when the key is absent, into lpReturnedString and returns
        /// the number of characters copied, not counting the terminating null.
        /// </summary>
        [DllImport("KERNEL32.DLL")]
        public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        [DllImport("KERNEL32.DLL")]
        public static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        [DllImport("kernel32.dll")]
        public static extern uint WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpstring, string lpFileName);
        #endregion

        private string filePath { get; set; }

    }

}
