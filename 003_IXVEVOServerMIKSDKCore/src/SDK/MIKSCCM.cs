namespace IXVEVO.Server.MIK.SDK
{
    public enum MIKResult
    {
        SUCCESS,
        FAILED
    }

    /// <summary>
    /// The connection as the console (GUI) side sees it: the same connection and queries as the
    /// SDK core's MIKSCCM, reporting the open result as an SDK MIKResult.
    /// </summary>
    public class MIKSCCM : IXVEVO.Server.MIK.SDKCore.MIKSCCM
    {
        public MIKSCCM(Microsoft.ConfigurationManagement.ManagementProvider.ConnectionManagerBase connectionManager = null)
            : base(connectionManager)
        {
        }

        public new MIKResult OpenConnection()
        {
            return base.OpenConnection() == IXVEVO.Server.MIK.SDKCore.ReturnType.SUCCESS ? MIKResult.SUCCESS : MIKResult.FAILED;
        }
    }
}
