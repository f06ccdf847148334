/*
 * Carries a list of reference file requests; the constructor leaves the list null.
 */
using System.Collections.Generic;

namespace ImagePal.Common
{
    public class ManageUpdatesDoAnalysisMessage
    {
        public List<ReferenceFileRequest> Requests { get; set; }
        public ManageUpdatesDoAnalysisMessage()
        {
        }
    }
}
