// Stand-in for the CompressionLevel enum of Microsoft.Deployment.Compression (the deployment
// tools' compression library, which no registry here serves). Only the level its callers name.
namespace Microsoft.Deployment.Compression
{
    public enum CompressionLevel
    {
        Normal
    }
}
