namespace ImagePal
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Default status to image
    /// </summary>
    public class StatusToImageConverterBase : IValueConverter
    {
        /// <summary>
        /// Default implementation
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An ItemStatus with no case below yields an empty string, not null.
            string path = string.Empty;

            // The unboxing cast throws if the bound value is null or not an ItemStatus.
            switch ((ItemStatus)value)
            {
                case ItemStatus.OnlyInTargetImage:
                    path = "Assets\\InTarget.png";
                    break;
                case ItemStatus.OnlyInReferenceImage:
                // NotApplicable shares the reference-only icon, so the two states look the same in
                // the UI.
                case ItemStatus.NotApplicable:
                    path = "Assets\\InBase.png";
                    break;
                case ItemStatus.TheSame:
                    path = "Assets\\BothSame.png";
                    break;
                case ItemStatus.Different:
                    path = "Assets\\BothDiff.png";
                    break;
                case ItemStatus.Old:
                    path = "Assets\\Old.png";
                    break;
                case ItemStatus.WarningFair:
                    path = "Assets\\Warning.png";
                    break;
                case ItemStatus.ActionRequired:
                    path = "Assets\\ActionRequired.png";
                    break;
                case ItemStatus.Unsupported:
                    path = "Assets\\GrayBang.png";
                    break;
                case ItemStatus.WarningPoor:
                    path = "Assets\\YellowBang.png";
                    break;
            }

            return path;
        }

        /// <summary>
        /// Convert back.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any path not matched below, including the Old and warning icons, converts back to
            // Different.
            ItemStatus status = ItemStatus.Different;

            // A non-string value throws InvalidCastException; a null value falls through to
            // Different.
            string path = (string)value;
            if (path == "Assets\\InTarget.png")
            {
                status = ItemStatus.OnlyInTargetImage;
            }
            else if (path == "Assets\\InBase.png")
            {
                status = ItemStatus.OnlyInReferenceImage;
            }
            else if (path == "Assets\\BothSame.png")
            {
                status = ItemStatus.TheSame;
            }
            else if (path == "Assets\\BothDiff.png")
            {
                status = ItemStatus.Different;
            }

            return status;
        }
    }

    /// <summary>
    /// Default status to image converter
    /// </summary>
    /// <seealso cref="ImagePal.StatusToImageConverterBase" />
    public class StatusToImageConverter : StatusToImageConverterBase
    {
        /// <summary>
        /// Specific implementation.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The base mapping supplies every icon; only Old and WarningPoor are swapped for
            // medium-sized variants.
            string path = (string)base.Convert(value, targetType, parameter, culture);

            switch ((ItemStatus)value)
            {
                case ItemStatus.Old:
                    path = "Assets\\OldMedium.png";
                    break;
                case ItemStatus.WarningPoor:
                    path = "Assets\\YellowBangMedium.png";
                    break;
            }

            return path;
        }
    }

    /// <summary>
    /// Default status to image converter
    /// </summary>
    /// <seealso cref="ImagePal.StatusToImageConverterBase" />
    public class StatusToImageConverterSmall : StatusToImageConverterBase
    {
        /// <summary>
        /// Specific implementation.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Same as the medium converter but with small variants for Old and WarningPoor.
            string path = (string)base.Convert(value, targetType, parameter, culture);

            switch ((ItemStatus)value)
            {
                case ItemStatus.Old:
                    path = "Assets\\OldSmall.png";
                    break;
                case ItemStatus.WarningPoor:
                    path = "Assets\\YellowBangSmall.png";
                    break;
            }

            return path;
        }
    }

    /// <summary>
    /// Security status to image converter.
    /// </summary>
    /// <seealso cref="ImagePal.StatusToImageConverterBase" />
    public class SecurityStatusToImageConverterSmall : StatusToImageConverterBase
    {
        /// <summary>
        /// Specific implementation.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unlike the other converters this starts from null, so every status except
            // WarningPoor shows no image.
            string path = null;

            switch ((ItemStatus)value)
            {
                case ItemStatus.WarningPoor:
                    path = "Assets\\YellowBangSmall.png";
                    break;
            }

            return path;
        }
    }

    /// <summary>
    /// Supported platform to image converter.
    /// </summary>
    /// <seealso cref="ImagePal.StatusToImageConverterSmall" />
    public class StatusToImageSupportedPlatforms : StatusToImageConverterSmall
    {
        /// <summary>
        /// Specific implementation.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Builds on the small converter, so Old and WarningPoor keep their small icons and
            // only reference-only items get a different icon.
            string path = (string)base.Convert(value, targetType, parameter, culture);

            switch ((ItemStatus)value)
            {
                case ItemStatus.OnlyInReferenceImage:
                    path = "Assets\\InBase2.png";
                    break;
            }

            return path;
        }
    }
}
