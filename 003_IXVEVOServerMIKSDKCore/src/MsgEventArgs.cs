#region using directives
using System;
#endregion using directives

namespace IXVEVO.Server.MIK.SDKCore
{
    #region MsgEventArgs
    /// <summary>
    /// EventArgs object used to propagate events occuring in MIKThread
    /// </summary>
    public class MsgEventArgs : EventArgs
    {
        /// <summary>
        /// Message to send (ErrorMessage or StatusMessage)
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// Number of Messages processed
        /// </summary>
        public int messageCount { get; set; }
    }
    #endregion MsgEventArgs
}
