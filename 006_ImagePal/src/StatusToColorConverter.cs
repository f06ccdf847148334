namespace ImagePal
{
    using System;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Status to color converter.
    /// </summary>
    /// <seealso cref="System.Windows.Data.IValueConverter" />
    public class StatusToColorConverter : IValueConverter
    {
        /// <summary>
        /// Enum Parameters
        /// </summary>
        private enum Parameters
        {
            /// <summary>
            /// The rainbow
            /// </summary>
            Rainbow,

            /// <summary>
            /// The critical out of date
            /// </summary>
            CriticalOutOfDate,

            /// <summary>
            /// The circle warning
            /// </summary>
            CircleWarning,

            /// <summary>
            /// The critical
            /// </summary>
            Critical
        }

        /// <summary>
        /// convertor implementation.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Opaque black is the fallback whenever no rule matches or the value is null.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));

            // Without a parameter CriticalOutOfDate is used, which colours only warnings and Old
            // items.
            Parameters param = Parameters.CriticalOutOfDate;
            if (parameter != null)
            {
                param = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);
            }

            // A null value keeps the black brush instead of failing on the unboxing cast.
            if (value != null)
            {
                int itemStatus = (int)value;

                switch (param)
                {
                    case Parameters.Rainbow:
                        brush = this.GetAllColorBrush(itemStatus, brush);
                        break;

                    case Parameters.Critical:
                        brush = this.GetCriticalColorBrush(itemStatus, brush);
                        break;

                    case Parameters.CircleWarning:
                        brush = this.GetCircleWarningBrush(itemStatus, brush);
                        break;

                    default:
                        brush = this.GetOnlyWarningOutOfDateBrush(itemStatus, brush);
                        break;
                }
            }

            return brush;
        }

        /// <summary>
        /// Gets the critical color brush.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="brush">The brush.</param>
        /// <returns>The brush color.</returns>
        private SolidColorBrush GetCriticalColorBrush(int status, SolidColorBrush brush)
        {
            // ActionRequired counts as a warning here, unlike the icon converter's range check,
            // which uses Unsupported through WarningPoor.
            if (status == (int)ItemStatus.WarningFair || status == (int)ItemStatus.ActionRequired || status == (int)ItemStatus.WarningPoor)
            {
                // Returns null if the WarningColor resource is not found, replacing the black
                // fallback.
                brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("WarningColor");
            }

            return brush;
        }

        /// <summary>
        /// Gets the only warning and out-of-date brushes
        /// </summary>
        /// <param name="status">status</param>
        /// <param name="brush">brush color</param>
        /// <returns>the right brush</returns>
        private SolidColorBrush GetOnlyWarningOutOfDateBrush(int status, SolidColorBrush brush)
        {
            switch (status)
            {
                case (int)ItemStatus.WarningFair:
                case (int)ItemStatus.ActionRequired:
                case (int)ItemStatus.WarningPoor:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("WarningColor");
                    break;

                case (int)ItemStatus.Old:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("OutOfDateColor");
                    break;
            }

            return brush;
        }

        /// <summary>
        /// Gets the all color brushes
        /// </summary>
        /// <param name="status">status</param>
        /// <param name="brush">brush color</param>
        /// <returns>the right brush</returns>
        private SolidColorBrush GetAllColorBrush(int status, SolidColorBrush brush)
        {
            switch (status)
            {
                // Unsupported gets the grey brush here but a warning colour in none of the modes.
                case (int)ItemStatus.Unsupported:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("DisabledTextGrayBrush");
                    break;

                case (int)ItemStatus.OnlyInTargetImage:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("TargetImageOnlyColor");
                    break;

                case (int)ItemStatus.OnlyInReferenceImage:
                case (int)ItemStatus.NotApplicable:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("ReferenceImageOnlyColor");
                    break;

                case (int)ItemStatus.TheSame:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("TheSameColor");
                    break;

                case (int)ItemStatus.Different:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("DifferentColor");
                    break;

                case (int)ItemStatus.WarningFair:
                case (int)ItemStatus.ActionRequired:
                case (int)ItemStatus.WarningPoor:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("FairStatusColor");
                    break;

                case (int)ItemStatus.Old:
                    brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("OutOfDateColor");
                    break;
            }

            return brush;
        }

        /// <summary>
        /// Gets the circle warning brush.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="brush">The brush.</param>
        /// <returns>the brush.</returns>
        private SolidColorBrush GetCircleWarningBrush(int status, SolidColorBrush brush)
        {
            // Same status set as the Critical mode, but it uses the poor-status colour.
            if (status == (int)ItemStatus.WarningFair || status == (int)ItemStatus.ActionRequired || status == (int)ItemStatus.WarningPoor)
            {
                brush = (SolidColorBrush)Application.Current.MainWindow.TryFindResource("PoorStatusColor");
            }

            return brush;
        }

        /// <summary>
        /// Convert Back.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Not supported.</returns>
        /// <exception cref="NotSupportedException"></exception>
        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
