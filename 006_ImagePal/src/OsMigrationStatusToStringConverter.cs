/*
 * Turns OS-migration status codes into localized labels for one-way bindings: 3 gives the
 * recommended text, 1 optional and 9 warning. Any other code gives an empty string.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using HPIAResources;

namespace ImagePal
{
    public class OsMigrationStatusToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strRetVal = string.Empty;

            // A null or non-int value throws here instead of falling through to the empty default.
            int status = (int)value;
            switch (status)
            {
                case 3:
                    strRetVal = Strings.RECOMMENDED;
                    break;
                case 1:
                    strRetVal = Strings.OPTIONAL;
                    break;
                case 9:
                    strRetVal = Strings.WARNING;
                    break;
            }

            return strRetVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
