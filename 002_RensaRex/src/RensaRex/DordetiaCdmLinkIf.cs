/*
 * Declares the WCF service contract through which a client asks, by local path, to sync a folder
 * or download a file, and the data-contract message that both operations return.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace RensaRex
{
    /// <summary>
    /// サービス インターフェイスの定義
    /// </summary>
    [ServiceContract()]
    public interface IDordetiaCdmLinkInterface
    {
        [OperationContract]
        DordetiaCdmLinkMessage Sync(string path);
        [OperationContract]
        DordetiaCdmLinkMessage Download(string path);
    }

    [DataContract(Name = "DordetiaCdmLinkMessage", Namespace = "net.pipe://localhost/DordetiaCdmLink/Ipc")]
    public class DordetiaCdmLinkMessage
    {
        /// <summary>
        /// StatusCode holds RESULT_OK (0) on success and RESULT_ERR (1) otherwise. The service sets
        /// ErrMessage to an empty string whenever it reports success.
        /// </summary>
        public static readonly int RESULT_OK = 0;
        public static readonly int RESULT_ERR = 1;
        [DataMember(Name = "StatusCode")]
        public int StatusCode { get; set; }
        [DataMember(Name = "ErrMessage")]
        public string ErrMessage { get; set; }
    }
}
