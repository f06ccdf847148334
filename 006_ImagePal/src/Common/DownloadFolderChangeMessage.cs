/*
 * Carries the name of a newly chosen download folder, which can also be changed later.
 */
namespace ImagePal.Common
{
    public class DownloadFolderChangeMessage
    {
        public DownloadFolderChangeMessage(string name)
        {
            FolderName = name;
        }

        public string FolderName
        {
            get;
            set;
        }
    }
}
