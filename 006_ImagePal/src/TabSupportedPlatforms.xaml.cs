using System.Windows.Controls;
using ImagePal.ViewModel;

namespace ImagePal
{
    /// <summary>
    /// The supported platforms tab: the platform list of SupportedPlatformsViewModel, filled when
    /// the Supported Platforms menu shows it.
    /// </summary>
    public partial class TabSupportedPlatforms : UserControl
    {
        /// <summary>The downloaded platform list.</summary>
        public static ImageInfo.SupportedPlatforms.Platform[] SupportedPlatforms => ImageInfo.SupportedPlatforms.Items;

        public TabSupportedPlatforms()
        {
            InitializeComponent();
            DataContext = new ViewModelLocator().SupportedPlatforms;
        }
    }
}
