/*
 * Recognises Windows 8.1 in a split OS description: ParseDescriptions checks the word after the
 * "Windows" index and returns "6.3.9600" for "8.1" or "8.x", or null otherwise or when that word
 * is missing.
 */
namespace ImageInfo
{
    public class OSWin81 : OSWindows
    {
        public const string VERSION = "6.3";
        public static readonly string BUILD_LATEST = "9600";
        public static readonly string DESCRIPTION_PRO = "Microsoft Windows 8.1 Pro";

        public OSWin81()
        {
        }
        public static string ParseDescriptions(string[] descWords, int idxWindows, int idxBitness)
        {
            if (descWords.Length > idxWindows + 1)
            {
                if (Equals(descWords[idxWindows + 1], "8.1") || Equals(descWords[idxWindows + 1], "8.x"))
                {
                    return VERSION + ".9600";
                }
            }
            return null;
        }
    }
}
