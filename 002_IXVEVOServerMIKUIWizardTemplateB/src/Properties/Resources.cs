using System.Drawing;

namespace IXVEVO.Server.MIK.UIWizardTemplate.BiosPasswordPlugin.Properties
{
    /// <summary>
    /// The page's images, embedded from src/Resources (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap bios_pwd_manager
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream(typeof(Resources).Namespace + ".bios_pwd_manager.png")); }
        }
    }
}
