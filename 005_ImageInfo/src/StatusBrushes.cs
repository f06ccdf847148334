using System.Windows.Media;

namespace ImageInfo
{
    /// <summary>
    /// The colours of the areas' summaries (TRBase.OkColor and the others), kept apart from
    /// TRBase because a class with WPF-typed fields does not load where WPF is missing.
    /// </summary>
    internal static class StatusBrushes
    {
        internal static Brush Ok, Info, Fair, Error;

        static StatusBrushes()
        {
            Init();
        }

        internal static void Init()
        {
            Ok = Frozen(Color.FromRgb(0x2E, 0x7D, 0x32));
            Info = Frozen(Color.FromRgb(0x15, 0x65, 0xC0));
            Fair = Frozen(Color.FromRgb(0xF9, 0xA8, 0x25));
            Error = Frozen(Color.FromRgb(0xC6, 0x28, 0x28));
        }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
