/*
 * Message that pairs a selected product with its reference file requests, both set through
 * properties after construction.
 */
using ImageInfo;
using System.Collections.Generic;

namespace ImagePal.Common
{
    public class DriverPackDoAnalysisMessage
    {
        public DriverPackDoAnalysisMessage()
        {
        }

        public ProductInfo SelectedProduct { get; set; }

        public List<ReferenceFileRequest> Requests { get; set; }
    }
}
