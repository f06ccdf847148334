/*
 * Enumerates the possible configuration sources, including an Unknown value.
 */
using HPIAResources;

namespace ImageInfo
{
    public enum ConfigurationSource
    {
        Browse,
        ThisComputer,
        HPDotCom,
        FilePath,
        Unknown
    };
}
