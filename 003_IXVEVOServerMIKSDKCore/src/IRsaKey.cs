namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>An RSA public key read from a key or certificate file.</summary>
    public interface IRsaKey
    {
        /// <summary>The key's modulus, big-endian.</summary>
        byte[] modulus();
    }
}
