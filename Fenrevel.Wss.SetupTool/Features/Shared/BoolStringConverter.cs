using System;
using System.Globalization;
using System.Windows.Data;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    /// <summary>
    /// Shows one of two texts given as "WhenTrue|WhenFalse" in the converter parameter.
    /// </summary>
    internal sealed class BoolStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] texts = ((string)parameter).Split('|');
            return value is true ? texts[0] : texts[1];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
