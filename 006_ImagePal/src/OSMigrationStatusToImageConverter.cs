/*
 * Maps an OS-migration status code to an image path: it keeps the base converter's string result
 * unless the code is 1, 3 or 9, which get fixed asset paths. These are the codes the string
 * converter labels.
 */
using System;
using System.Text;
using System.Globalization;

namespace ImagePal
{
    public class OSMigrationStatusToImageConverter : StatusToImageConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strRetVal = (string)base.Convert(value, targetType, parameter, culture);

            // A null or non-int value throws at this cast, after the base call has already run.
            int status = (int)value;
            switch (status)
            {
                case 1:
                    strRetVal = "Assets\\bluePlus.png";
                    break;
                case 3:
                    strRetVal = "Assets\\greenCheck.png";
                    break;
                case 9:
                    strRetVal = "Assets\\OldMedium.png";
                    break;
            }
            return strRetVal;
        }
    }
}
