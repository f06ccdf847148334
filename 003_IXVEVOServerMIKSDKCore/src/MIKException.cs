/*
 * Defines MIKException as the SDK's general exception, plus two subclasses for insufficient
 * privileges and failed certificate retrieval. Each subclass's parameterless constructor passes a
 * fixed message from a static field to the base.
 */
#region using directives
using System;
#endregion using directives

namespace IXVEVO.Server.MIK.SDKCore
{
    // Generic Exception for MIK SDK
    public class MIKException : Exception
    {
        public MIKException() { }

        public MIKException(string message) : base(message) { }

        public MIKException(string message, Exception inner) : base(message, inner) { }
    }

    //exception for insufficient privileges
    public class MIKInSufficientPrivilegesException : MIKException
    {
        static string msg = "The current security roles are not sufficient to perform the requested operation";

        public MIKInSufficientPrivilegesException()
            : base(msg) { }

        /// <summary>
        /// The inner argument is typed as MIKException, so this constructor cannot wrap other
        /// exception types.
        /// </summary>
        public MIKInSufficientPrivilegesException(string message, MIKException inner)
            : base(message, inner) { }
    }

    //exception for CertificateFetch
    public class MIKCertificateFetchException : MIKException
    {
        static string msg = "Unable to retrieve certificate";

        public MIKCertificateFetchException()
            : base(msg) { }

        /// <summary>
        /// Like the privileges exception, this overload accepts only a MIKException as the inner
        /// exception.
        /// </summary>
        public MIKCertificateFetchException(string message, MIKException inner)
            : base(message, inner) { }
    }
}
