/*
 * Maps an integer family code from a binding to a Geometry looked up by resource key from the main
 * window. Convert returns null for any value it does not recognise. ConvertBack throws, so the
 * converter only works in one direction.
 */
namespace ImagePal
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// SupportedPlatformToPathConverter
    /// </summary>
    public class SupportedPlatformToPathConverter : IValueConverter
    {
        /// <summary>
        /// Only the explicit numbers matter, not the order of declaration; for example, a bound
        /// value of 1 selects RetailSolutionsIcon.
        /// </summary>
        private enum Family
        {
            BusinessNotebooks = 2,
            BusinessPcs = 3,
            Workstations = 4,
            RetailPc = 1,
            VrPc = 5,
        }

        /// <summary>
        /// Convert method to extract one of the images from ImageIcons.xaml depending
        /// of Product Family
        /// </summary>
        /// <param name="value">Product family</param>
        /// <param name="targetType">type</param>
        /// <param name="parameter">param</param>
        /// <param name="culture">culture</param>
        /// <returns>returns Geometry</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Geometry geometry = null;

            // Each case is a constant pattern, so it matches only a boxed int with that value. A
            // null, a boxed Family or a long falls through every case, and the result stays null.
            switch (value)
            {
                case (int)Family.BusinessNotebooks:
                    // TryFindResource returns null when the key is missing, and that null survives
                    // the cast. A resource of a different type stored under the key would throw
                    // InvalidCastException.
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("BusinessNotebooksIcon");
                    break;
                case (int)Family.BusinessPcs:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("BusinessPcsIcon");
                    break;
                case (int)Family.Workstations:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("WorkstationsIcon");
                    break;
                case (int)Family.RetailPc:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("RetailSolutionsIcon");
                    break;
                case (int)Family.VrPc:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("VrIcon");
                    break;
            }

            return geometry;
        }

        /// <summary>
        /// Not used
        /// </summary>
        /// <param name="value">Whatever</param>
        /// <param name="targetType">type</param>
        /// <param name="parameter">param</param>
        /// <param name="culture">culture</param>
        /// <returns>Not supported</returns>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any binding that writes back to the source will hit this exception, so bindings must
            // be one-way.
            throw new NotSupportedException();
        }
    }
}
