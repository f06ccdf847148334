namespace ImagePal
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Converter that handles
    /// returning an image Path depending on the state of an object (icon finally shown)
    /// </summary>
    public class StatusToPathConverter : IValueConverter
    {
        /// <summary>
        /// Parameters used to select the type of icons tu return
        /// </summary>
        private enum Parameters
        {
            /// <summary>
            /// Normal icons
            /// </summary>
            Normal,

            /// <summary>
            /// Critical icons only
            /// </summary>
            Critical,

            /// <summary>
            /// Filter icons only
            /// </summary>
            Filter,

            /// <summary>
            /// Circle warning icons
            /// </summary>
            CircleWarning
        }

        /// <summary>
        /// Convert method to extract one of the icons from ImageIcons.xaml depending
        /// of the type of icon to extract {only warning, circle or both}
        /// </summary>
        /// <param name="value">Status</param>
        /// <param name="targetType">type</param>
        /// <param name="parameter">param</param>
        /// <param name="culture">culture</param>
        /// <returns>returns Geometry</returns>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Geometry geometry = null;

            // Without a parameter the Normal icons are used; an unknown parameter string makes
            // Enum.Parse throw.
            Parameters param = Parameters.Normal;
            if (parameter != null)
            {
                param = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            // The unboxing cast throws if the bound value is null.
            int itemStatus = (int)value;

            switch (param)
            {
                case Parameters.Critical:
                    geometry = this.GetOnlyCriticalIcon(itemStatus);
                    break;

                case Parameters.Normal:
                    geometry = this.GetCircleOrCriticalIcon(itemStatus);
                    break;

                case Parameters.Filter:
                    geometry = this.GetFilterIcon(itemStatus);
                    break;

                case Parameters.CircleWarning:
                    geometry = this.GetCircleWarningIcon(itemStatus);
                    break;
            }

            return geometry;
        }

        /// <summary>
        /// Gets only warning icon depending on the status
        /// </summary>
        /// <param name="status">status</param>
        /// <returns>the warning icon</returns>
        private Geometry GetOnlyCriticalIcon(int status)
        {
            Geometry geometry = null;

            // This range check depends on the ItemStatus numbering: every value from Unsupported
            // to WarningPoor counts as critical, alongside WarningFair.
            if (status == (int)ItemStatus.WarningFair || (status >= (int)ItemStatus.Unsupported && status <= (int)ItemStatus.WarningPoor))
            {
                geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("Warning");
            }

            return geometry;
        }

        /// <summary>
        /// Gets the circle warning icon.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>the warning icon</returns>
        private Geometry GetCircleWarningIcon(int status)
        {
            Geometry geometry = null;

            // Same status set as the critical icon, but it returns the circled warning shape.
            if (status == (int)ItemStatus.WarningFair || (status >= (int)ItemStatus.Unsupported && status <= (int)ItemStatus.WarningPoor))
            {
                geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("CircleWarningIcon");
            }

            return geometry;
        }

        /// <summary>
        /// Gets the circle or critical icons
        /// </summary>
        /// <param name="status">status</param>
        /// <returns>circle or critical</returns>
        private Geometry GetCircleOrCriticalIcon(int status)
        {
            Geometry geometry = null;

            // Every non-critical status, including unknown values, gets the plain circle, so this
            // mode never returns null for a found resource.
            if (status == (int)ItemStatus.WarningFair || (status >= (int)ItemStatus.Unsupported && status <= (int)ItemStatus.WarningPoor))
            {
                geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("Warning");
            }
            else
            {
                geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("CircleShape2");
            }

            return geometry;
        }

        /// <summary>
        /// Gets the filter icons requests
        /// </summary>
        /// <param name="status">item status</param>
        /// <returns>the right item</returns>
        private Geometry GetFilterIcon(int status)
        {
            Geometry geometry = null;

            // A status with no case below gives no filter icon.
            switch (status)
            {
                case (int)ItemStatus.OnlyInTargetImage:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("TargetIcon");
                    break;

                // NotApplicable is shown with the reference-image icon, matching the image
                // converter.
                case (int)ItemStatus.NotApplicable:
                case (int)ItemStatus.OnlyInReferenceImage:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("ReferenceImageIcon");
                    break;

                case (int)ItemStatus.TheSame:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("TheSameIcon");
                    break;

                case (int)ItemStatus.Old:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("OutOfDateIcon");
                    break;

                case (int)ItemStatus.WarningFair:
                case (int)ItemStatus.Unsupported:
                case (int)ItemStatus.WarningPoor:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("Warning");
                    break;

                case (int)ItemStatus.Different:
                    geometry = (Geometry)System.Windows.Application.Current.MainWindow.TryFindResource("DifferentIcon");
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
            throw new NotSupportedException();
        }
    }
}
