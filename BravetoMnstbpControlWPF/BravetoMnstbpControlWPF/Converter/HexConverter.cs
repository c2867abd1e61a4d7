using System;
using System.Windows.Data;

namespace BravetoMnstbpControlWPF.Converter
{
    public class HexConverter : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast throws unless value is a boxed uint. For example, 255 is shown as
            // 0x000000FF.
            uint val = (uint)value;
            return String.Format("0x{0:X8}", val);
        }
        public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any non-string value makes this cast throw before the try block.
            string str = (string)value;
            uint result;
            try
            {
                // Accepts an optional 0x prefix. Null gives 0; text that is not valid hex or is
                // too large leaves the source value unchanged.
                result = System.Convert.ToUInt32(str, 16);
            }
            catch
            {
                return Binding.DoNothing;
            }
            return result;
        }
    }
}
