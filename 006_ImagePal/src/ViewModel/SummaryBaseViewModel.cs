/*
 * Base view model for summary screens. It supplies a TRSystemInfo instance and a static
 * ViewModelLocator, while SaveResults, SetDisplayData and OnExportToCsv are empty hooks that
 * subclasses override.
 */
using ImageInfo;
using ImagePal.Common;
using System.Runtime.CompilerServices;
using System.Security.Policy;

namespace ImagePal.ViewModel
{
    public class SummaryBaseViewModel : TRBaseViewModel
    {
        /// <summary>
        /// Static, so one locator is shared by every summary view model.
        /// </summary>
        protected static ViewModelLocator ViewModelLocator = new ViewModelLocator();

        public TRSystemInfo SystemInfo { get; } = new TRSystemInfo();

        public virtual void SaveResults(ResultsHTML s, string targetConfig, string baseConfig) { }

        public SummaryBaseViewModel() : base(true)
        {
        }

        public virtual void SetDisplayData(bool showData = true)
        {
        }

        public override void SetDisplayData(string filters)
        {
        }

        public override void OnExportToCsv()
        {
        }
    }
}
