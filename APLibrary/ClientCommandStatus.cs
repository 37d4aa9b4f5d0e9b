/*
 * Pairing progress of one device, set by SendCPEMATCH, then its reply.
 */
namespace ZenvaToAP.Helper
{
    /// <summary>
    /// 客户端配对命令状态
    /// </summary>
    public enum ClientCommandStatus
    {
        INITIAL,
        CPEMATCH_START,
        CMEMATCH_SUCCSS,
        CMEMATCH_FAILED
    }
}
