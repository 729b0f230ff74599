using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SyleRo.Seldavex.Interface
{
    /// <summary>
    /// Operation names match ISeldavexCrud, so RPC clients see Create, Read, Update and Delete while the
    /// methods avoid clashing with other contracts.
    /// </summary>
    [ServiceContract]
    public interface ISeldavexRpc
    {
        #region data

        [OperationContract(Name = "Create")]
        string RpcCreate(string uri, string value);

        [OperationContract(Name = "Read")]
        object RpcRead(string uri);

        [OperationContract(Name = "Update")]
        string RpcUpdate(string uri, string value);

        [OperationContract(Name = "Delete")]
        string RpcDelete(string uri);
        #endregion
    }
}
