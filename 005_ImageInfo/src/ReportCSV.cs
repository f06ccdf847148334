/*
 * A UTF-8 StreamWriter that creates or truncates a CSV file, with helpers to write text in one
 * call and to format fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ImageInfo
{
    public class ReportCSV : StreamWriter
    {
        public ReportCSV(string filePath) : base(new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite), Encoding.UTF8)
        {}

        public static void WriteAllText(string filePath, string text)
        {
            using (var writer = new ReportCSV(filePath))
            {
                writer.Write(text);
            }
        }

        /// <summary>
        /// Trims the field, then quotes it if it holds a comma or a quote, doubling inner quotes:
        /// a,"b" becomes "a,""b""". A bare number is quoted and prefixed with =, so 007 becomes
        /// ="007" and a spreadsheet keeps it as text.
        /// </summary>
        public static string Sanitize(string str)
        {
            var quoteIt = false;
            var formulaIt = false;
            str = str.Trim();
            if (str.Contains(','))
            {
                quoteIt = true;
            }
            if (str.Contains('"'))
            {
                str = str.Replace("\"", "\"\"");
                quoteIt = true;
            }
            if (!quoteIt)
            {
                int iValue;
                double dValue;
                if (Int32.TryParse(str,out iValue) || 
                    Double.TryParse(str,out dValue))
                {
                    quoteIt = true;
                    formulaIt = true;
                }
            }
            if (quoteIt)
            {
                str = "\"" + str + "\"";
            }
            if (formulaIt)
            {
                str = "=" + str;
            }

            return str;
        }

        /// <summary>
        /// If the text is not an int, TryParse leaves iSize at 0 and "0" is returned; "2048" gives
        /// "2".
        /// </summary>
        public static string SizeInKb(string strSize)
        {
            int iSize;
            if (Int32.TryParse(strSize,out iSize))
            {
                var extra = iSize % 1024;
                iSize += extra;
                iSize = iSize >> 10;
            }

            return iSize.ToString();
        }
    }
}
