using HPIAResources;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// The analyze image workflow: a target configuration compared with a reference, by default
    /// the maker's reference for the target's platform.
    /// </summary>
    public class WfAnalyzeImageViewModel : WfBaseViewModel
    {
        private string _referenceText = Strings.CONFIGURATION_SOURCE_FROM_HP;

        public string ReferenceText
        {
            get { return _referenceText; }
            set { Set(() => ReferenceText, ref _referenceText, value); }
        }
    }
}
