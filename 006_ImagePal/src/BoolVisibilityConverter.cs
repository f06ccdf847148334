namespace ImagePal
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Bool to Visibility Converter
    /// </summary>
    /// <seealso cref="System.Windows.Data.IValueConverter" />
    public sealed class BoolVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Parameter enum
        /// </summary>
        private enum Parameters
        {
            /// <summary>
            /// The normal
            /// </summary>
            Normal,
            /// <summary>
            /// The three state
            /// </summary>
            ThreeState,
            /// <summary>
            /// The false
            /// </summary>
            False,
        }

        /// <summary>
        /// Converts bool to visibility
        /// </summary>
        /// <param name="value">The value (bool)</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns><see cref="System.Windows.Visibility"/></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Collapsed is the result for a non-bool value unless the False parameter inverts it.
            Visibility visibility = Visibility.Collapsed;

            Parameters param = Parameters.Normal;
            if (parameter != null)
            {
                param = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            if (value != null)
            {
                // A non-bool value leaves visibility as Collapsed instead of throwing.
                if (value is bool || (value is bool? && ((bool?)value).HasValue) == true)
                {
                    visibility = (bool)value ? Visibility.Visible : Visibility.Collapsed;
                }

                // False inverts the result, so a non-bool value becomes Visible.
                if (param == Parameters.False)
                {
                    visibility = visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                // A null value is Collapsed only in Normal mode; ThreeState and False show the
                // element.
                visibility = param == Parameters.Normal ? Visibility.Collapsed : Visibility.Visible;
            }

            return visibility;
        }

        /// <summary>
        /// Converts Visibility to bool
        /// </summary>
        /// <param name="value">The value (<see cref="System.Windows.Visibility"/>).</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// bool
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool result = false;

            // Anything other than a Visibility converts back to false; Hidden counts as false too.
            if (value != null && value is Visibility)
            {
                result = (Visibility)value == Visibility.Visible ? true : false;
            }

            return result;
        }
    }
}
