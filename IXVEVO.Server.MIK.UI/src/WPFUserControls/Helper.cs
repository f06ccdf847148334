using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFUserControls
{
    public enum PolicyState
    {
        Creating,
        Saving,
        Updating,
        Deploying
    }

    public class Helper
    {
        /// <summary>
        /// The title, text and image at the top of a page.
        /// </summary>
        public class PageHeaderInfo
        {
            public PageHeaderInfo(ImageSource imageSource, string title, string info)
            {
                ImageSource = imageSource;
                Title = title;
                Info = info;
            }

            public ImageSource ImageSource { get; set; }
            public string Title { get; set; }
            public string Info { get; set; }
        }

        /// <summary>
        /// A WinForms image (as the plug-ins' resources hold them) for a WPF Image; null for null.
        /// </summary>
        public static ImageSource ToImageSource(System.Drawing.Image image)
        {
            if (image == null)
            {
                return null;
            }
            MemoryStream stream = new MemoryStream();
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            return bitmap;
        }
    }
}
