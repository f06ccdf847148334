/*
 * WPF value converters that turn bound data into display values. They map booleans, boolean text,
 * strings and visibilities onto one another, join lists and multiple values into text, reduce an
 * update collection to a flag, and pick brushes or geometries by resource key from the main
 * window's resources. No converter keeps per-instance state; the only shared state is the static
 * pad width used for names. Many of them parse their string parameter with Enum.Parse into a
 * private enum, so the XAML parameter text must match a member name exactly, including case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using System.Windows.Documents;
using System.Collections.ObjectModel;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// Shows a bound bool as Visible or Collapsed; passing "Inverted" as the parameter flips the
    /// mapping so false shows the element. ConvertBack undoes the same mapping, and both Hidden and
    /// Collapsed read back as hidden.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InvertableBooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The member names are the accepted parameter strings; Enum.Parse here is case-sensitive,
        /// so "inverted" would throw instead of being treated as Normal.
        /// </summary>
        enum Parameters
        {
            Normal, Inverted
        }


        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed bool; a null or non-bool value fails this cast rather than
            // being treated as false.
            bool bValue = (bool)value;
            Parameters direction = Parameters.Normal;
            // A missing or non-string parameter leaves the direction at Normal, so a plain binding
            // without ConverterParameter behaves like a standard bool-to-visibility converter.
            if ((parameter != null) && (parameter is string))
            {
                direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            if (direction == Parameters.Inverted)
            {
                return (!bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                return (bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;
            // Unlike Convert, this path has no default, so the parameter must always be supplied
            // as "Normal" or "Inverted".
            Parameters direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            if (direction == Parameters.Inverted)
            {
                return (visibility != Visibility.Visible);
            }
            else
            {
                return (visibility == Visibility.Visible);
            }
        }
    }

    /// <summary>
    /// Same mapping as the bool converter, but the source is text. Only a string equal to "true" in
    /// any letter case counts as true, so "True" shows the element, while "yes", "1" or an empty
    /// string hide it.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class InvertableBooleanStringToVisibilityConverter : IValueConverter
    {
        enum Parameters
        {
            Normal, Inverted
        }


        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a non-null string; ToLower then Equals gives the case-insensitive
            // match on "true".
            bool bValue = ((string)value).ToLower().Equals("true");
            Parameters direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            if (direction == Parameters.Inverted)
            {
                return (!bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                return (bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;
            Parameters direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            // Writes the result back as the text "true" or "false", so a two-way binding stores
            // lowercase strings that Convert reads back correctly.
            if (direction == Parameters.Inverted)
            {
                if (visibility != Visibility.Visible)
                {
                    return "true";
                }
                else
                {
                    return "false";
                }
            }
            else
            {
                if (visibility == Visibility.Visible)
                {
                    return "true";
                }
                else
                {
                    return "false";
                }
            }
        }
    }

    /// <summary>
    /// Shows the element when the bound string has content; null and "" both count as empty and
    /// collapse it under Normal, or show it under Inverted.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class InvertableNullStringToVisibilityConverter : IValueConverter
    {
        enum Parameters
        {
            Normal, Inverted
        }


        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value fails this cast, whereas a null reference passes it and is
            // handled by IsNullOrEmpty.
            bool bValue = !string.IsNullOrEmpty((string)value);
            Parameters direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            if (direction == Parameters.Inverted)
            {
                return (!bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                return (bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Only visibility is known here, not the original text, so this returns "true" or
            // "false" rather than restoring the source string.
            Visibility visibility = (Visibility)value;
            Parameters direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            if (direction == Parameters.Inverted)
            {
                if (visibility != Visibility.Visible)
                {
                    return "true";
                }
                else
                {
                    return "false";
                }
            }
            else
            {
                if (visibility == Visibility.Visible)
                {
                    return "true";
                }
                else
                {
                    return "false";
                }
            }
        }
    }


    /// <summary>
    /// Reverse of the bool-to-visibility converter, for binding a bool property such as IsChecked
    /// to an element's Visibility. Hidden and Collapsed both yield false under Normal and true
    /// under Inverted.
    /// </summary>
    [ValueConversion(typeof(Visibility), typeof(bool))]
    public class InvertableVisibilityToBooleanConverter : IValueConverter
    {
        enum Parameters
        {
            Normal, Inverted
        }


        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;
            Parameters direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            if (direction == Parameters.Inverted)
            {
                return (visibility != Visibility.Visible);
            }
            else
            {
                return (visibility == Visibility.Visible);
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            bool bValue = (bool)value;
            Parameters direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            if (direction == Parameters.Inverted)
            {
                return (!bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                return (bValue) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Lays out OS names two per line, each padded to a fixed width so the second column lines up.
    /// </summary>
    public sealed class OSListToStringConverter : IValueConverter
    {

        /// <summary>
        /// A static, so changing it affects every instance. PadRight only adds spaces, so a name
        /// longer than this width is not cut and pushes its neighbour right.
        /// </summary>
        public static int MaxOSNameWidth = 50;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var builder = new StringBuilder();

            // Any value other than a List<OSInfo>, including null, yields an empty string.
            List<OSInfo> osInfo = value as List<OSInfo>;
            if (osInfo != null)
            {
                OSInfo[] theList = osInfo.ToArray();
                for (int ii = 0; ii < theList.Length; ii++)
                {
                    // 50 is pretty wide, so we will pad it so the cells align
                    builder.AppendFormat("{0}", theList[ii].Name.PadRight(MaxOSNameWidth));

                    // The remainder of (ii + 1) by 2 is 1 for the first item of a pair and 0 for
                    // the second. With three names A, B and C the result is "A(padded)
                    // B(padded)\nC(padded)": a space after A, a newline after B, and nothing after
                    // C.
                    int oddOrEven = 1;
                    
                    // mod by 2 divides by 2 and determines our remainder
                    // this means we will return either a 0 or a 1
                    oddOrEven = (ii + 1) % 2;

                    // if even, write a newline once we reach end of item
                    // don't add newline at very end!
                    if (ii != theList.Length - 1)
                    {
                        if (oddOrEven == 0)
                        {
                            builder.Append("\n");
                        }
                        else
                        {
                            builder.Append(" ");

                        }
                    }
                }
            }
            return builder.ToString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }


    /// <summary>
    /// Joins every bound value into one string. Each non-empty value is prefixed by a space, so
    /// values 'X', null, "" and 5 give " X 5" with a leading space, and no usable value gives an
    /// empty string.
    /// </summary>
    public sealed class MultiValueToStringConverter : IMultiValueConverter
    {

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string returnString = string.Empty;

            if (values != null)
            {
                // Not all tags have all paramaters, striping them
                foreach (object testValue in values)
                {
                    // Null and values whose ToString is empty are dropped, so missing parts leave
                    // no double spaces.
                    string valueString = (testValue != null) ? testValue.ToString() : string.Empty;

                    if (!string.IsNullOrEmpty(valueString))
                    {
                        returnString += string.Format(" {0}", valueString);
                    }
                }
            }

            return returnString;
        }
        public object[] ConvertBack(object values, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Reports whether any update in the bound collection is selected, or any is downloaded,
    /// depending on the parameter "AnySelected" or "AnyDownloaded".
    /// </summary>
    public sealed class ExtendedUpdateInfoCollectionToBoolConverter : IValueConverter
    {
        enum Parameters
        {
            AnySelected,
            AnyDownloaded
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {


            // Only an ObservableCollection<ExtendedUpdateInfo> is queried; null or any other type
            // gives false before the parameter is even parsed.
            ObservableCollection<ExtendedUpdateInfo> queryCollection = value as ObservableCollection<ExtendedUpdateInfo>;
            if (queryCollection == null)
            {
                return false;
            }

            Parameters whichQuery = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);

            switch (whichQuery)
            {
                case Parameters.AnySelected:
                    // Count runs the filter over the whole collection at each call, so the result
                    // reflects the flags at the time the binding updates.
                    var selectedQuery = from i in queryCollection where (i.IsSelected == true) select i;
                    return (selectedQuery != null && selectedQuery.Count() > 0);
                case Parameters.AnyDownloaded:
                    var downloadedQuery = from i in queryCollection where (i.IsDownloaded == true) select i;
                    return (downloadedQuery != null && downloadedQuery.Count() > 0);
                default:
                    break;
            }

            return true;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// Picks a status brush for an overall compare result. The numeric parameter caps which results
    /// get colour: with "2", Fair still gets its colour but Poor stays transparent, while a missing
    /// or non-numeric parameter counts as 0 and colours every result.
    /// </summary>
    public sealed class SummaryStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Starts fully transparent, which is what Fair and Poor keep when the parameter rules
            // them out.
            SolidColorBrush returnValue = new SolidColorBrush(System.Windows.Media.Color.FromArgb(00, 00, 00, 00));
            int os = 0;
            int osResult;
            // A non-null parameter must be a string, because the cast happens before TryParse.
            if (parameter != null && int.TryParse((String) parameter, out osResult))
                os = osResult;
            ImageInfo.CompareResultOverallType theResult = (ImageInfo.CompareResultOverallType)value;
            switch (theResult)
            {
                case ImageInfo.CompareResultOverallType.Good:
                    // TryFindResource returns null when the key is absent, so the binding then
                    // receives null rather than the transparent default.
                    returnValue = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("GoodStatusColor");
                    break;
                case ImageInfo.CompareResultOverallType.Fair:
                    // Fair is coloured only for parameter values of 2 or less, and Poor only for 1
                    // or less. A larger parameter therefore hides milder-looking states first.
                    if (os <= 2)
                        returnValue = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("FairStatusColor");
                    break;
                case ImageInfo.CompareResultOverallType.Poor:
                    if (os <= 1)
                        returnValue = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("PoorStatusColor");
                    break;
                case ImageInfo.CompareResultOverallType.Unknown:
                // Any value outside the named results falls here and gets the unknown colour.
                default:
                    returnValue = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("UnknownStatusColor");
                    break;
            }

            return returnValue;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Shows the element when the bound count is missing or the string "0". Under Normal, any other
    /// value collapses it; "Inverted" swaps the two outcomes.
    /// </summary>
    public sealed class OnZeroStringCountVisibilityConverter : IValueConverter
    {
        private enum Parameters
        {
            Normal,
            Inverted
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Parameters direction = Parameters.Normal;
            if (parameter != null)
            {
                direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }
            Visibility returnVisibility = direction == Parameters.Normal ? Visibility.Collapsed : Visibility.Visible; 
            // The check uses string equality, so only the string "0" matches. A boxed integer 0 is
            // not a string, so it counts as non-zero, and "00" does not match either.
            if (value == null || value as string == "0")
            {
                returnVisibility = direction == Parameters.Normal ? Visibility.Visible : Visibility.Collapsed;
            }
            return returnVisibility;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// Builds an install-type label from two capability flags. Both flags give INSTALL_TYPE_BOTH,
    /// only the first gives INF, only the second gives SILENT, and neither gives NONE.
    /// </summary>
    public sealed class RecommendationToInstallTypeConverter : IValueConverter
    {

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            string returnValue = string.Empty;

            Recommendation reco;
            // Recommendation is tested first, then ExtendedUpdateInfo. Any other value, including
            // null, gives an empty string.
            if ((reco = value as Recommendation) != null)
            {
                // An empty name means there is nothing to describe, so no label is produced even
                // if the flags are set.
                if (String.IsNullOrEmpty(reco.SoftpaqName))
                    returnValue = string.Empty;
                else if (reco.SoftpaqDPBCompliantVisibility == System.Windows.Visibility.Visible)
                    returnValue = (reco.SoftpaqSSMCompliantVisibility == System.Windows.Visibility.Visible) ?
                        HPIAResources.Strings.INSTALL_TYPE_BOTH : HPIAResources.Strings.INSTALL_TYPE_INF;
                else
                    returnValue = (reco.SoftpaqSSMCompliantVisibility == System.Windows.Visibility.Visible) ?
                        HPIAResources.Strings.INSTALL_TYPE_SILENT : HPIAResources.Strings.INSTALL_TYPE_NONE;
            }
            else
            {
                ExtendedUpdateInfo updateInfo;
                if ((updateInfo = value as ExtendedUpdateInfo) != null)
                {
                    // This type stores its flags as text, so each is compared case-insensitively
                    // to "true". The flag strings must be non-null when Id is set.
                    if (String.IsNullOrEmpty(updateInfo.Id))
                        returnValue = string.Empty;
                    else if (updateInfo.DPBCompliant.ToLower().Equals("true"))
                        returnValue = (updateInfo.SSMCompliant.ToLower().Equals("true")) ?
                            HPIAResources.Strings.INSTALL_TYPE_BOTH : HPIAResources.Strings.INSTALL_TYPE_INF;
                    else
                        returnValue = (updateInfo.SSMCompliant.ToLower().Equals("true")) ?
                            HPIAResources.Strings.INSTALL_TYPE_SILENT : HPIAResources.Strings.INSTALL_TYPE_NONE;

                }
            }

            return returnValue;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Chooses an icon geometry for a release type. "Critical" always gets the warning shape, while
    /// "Recommended" and "Routine" get shapes only when the parameter is "Rainbow"; any other type
    /// gives null.
    /// </summary>
    public class ReleaseTypeToPathConverter : IValueConverter
    {
        enum Parameters
        {
            Rainbow,
            Critical
        }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Geometry returnValue = null;
            // Without a parameter the converter behaves as Critical, showing only the critical
            // icon.
            Parameters whichColor = Parameters.Critical;
            if (parameter != null)
            {
                whichColor = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }
            // The value must be a non-null string; comparisons ignore case using the current
            // culture.
            string theStatus = (string)value;


            if (theStatus.Equals("Critical", StringComparison.CurrentCultureIgnoreCase))
            {
                returnValue = (Geometry)Application.Current.MainWindow.TryFindResource("Warning");
            }
            else if (whichColor != Parameters.Critical)
            {
                if (theStatus.Equals("Recommended", StringComparison.CurrentCultureIgnoreCase))
                {
                    returnValue = (Geometry)Application.Current.MainWindow.TryFindResource("OutOfDateIcon");
                }
                else if (theStatus.Equals("Routine", StringComparison.CurrentCultureIgnoreCase))
                {
                    returnValue = (Geometry)Application.Current.MainWindow.TryFindResource("InfoIcon");
                }
            }

            return returnValue;
        }
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }



    /// <summary>
    /// Chooses a brush for a release type, with the same Critical and Rainbow rules as the path
    /// converter. Anything left uncoloured falls back to opaque black under "CriticalText" and to
    /// transparent otherwise.
    /// </summary>
    public class ReleaseTypeToColorConverter : IValueConverter
    {
        enum Parameters
        {
            Rainbow,
            Critical,
            CriticalText
        }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            SolidColorBrush returnValue = null;
            Parameters whichColor = Parameters.Critical;
            if (parameter != null)
            {
                whichColor = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }
            string theStatus = (string)value;
            
            
            if (theStatus.Equals("Critical", StringComparison.CurrentCultureIgnoreCase))
            {
                // Critical reuses the fair status colour, under every parameter.
                returnValue = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("FairStatusColor");
            }
            else if (whichColor == Parameters.Rainbow)
            {
                if (theStatus.Equals("Recommended", StringComparison.CurrentCultureIgnoreCase))
                {
                    returnValue = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("OutOfDateColor");
                }
                else if (theStatus.Equals("Routine", StringComparison.CurrentCultureIgnoreCase))
                {
                    returnValue = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("HpBlue");
                }
            }

            // This also catches a key that TryFindResource could not find. For example, "Routine"
            // under CriticalText gets no lookup and ends up black.
            if (returnValue == null)
            {
                if (whichColor == Parameters.CriticalText)
                    returnValue = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 00, 00, 00));
                else
                    returnValue = new SolidColorBrush(System.Windows.Media.Color.FromArgb(00, 00, 00, 00));
            }

            return returnValue;
        }
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Shows the element when the bound content type includes every flag bit of the type named by
    /// the parameter. Without a parameter it compares against Unknown.
    /// </summary>
    public sealed class ContentTypeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Defaults to Hidden rather than Collapsed, so a non-matching item still keeps its
            // layout space, as does a value that is not a ContentType.
            Visibility returnValue = Visibility.Hidden;

            ImageInfo.Solution.ContentType valueContentType;
            if (value is ImageInfo.Solution.ContentType)
            {
                valueContentType = (Solution.ContentType)value;
                ImageInfo.Solution.ContentType paramContentType = Solution.ContentType.Unknown;
                if (parameter != null)
                {
                    paramContentType = (ImageInfo.Solution.ContentType)Enum.Parse(typeof(ImageInfo.Solution.ContentType), (string)parameter);
                }
                // HasFlag tests that all bits of the parameter are set in the value. A combined
                // value such as one holding two types is therefore visible for either single type.
                if (valueContentType.HasFlag(paramContentType))
                {
                    returnValue = Visibility.Visible;
                }
            }

            return returnValue;
        }


        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
