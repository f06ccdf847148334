using System.Reflection;

namespace Amazon
{
    /// <summary>
    /// The AWS SDK assemblies the S3 wrappers reach by reflection, loaded on first use.
    /// </summary>
    static class Assemblies
    {
        private static Assembly _s3Dll;

        public static Assembly S3Dll => _s3Dll ?? (_s3Dll = Assembly.Load("AWSSDK.S3"));
    }
}
