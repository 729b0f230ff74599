/*
 * A SOAP contract whose C# methods carry a Soap prefix, while clients see the names given in each
 * OperationContract. The operations create a URI, add data, add meta or literal entries from three
 * strings, read data whole or between a start and an end, read meta, and delete data or meta.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SyleRo.Seldavex.Interface
{
    [ServiceContract]
    public interface ISeldavexSoap
    {
        #region data

        [OperationContract(Name = "Create")]
        string SoapCreate(string uri);

        [OperationContract(Name = "AddData")]
        string SoapAddData(string uri, string value);

        [OperationContract(Name = "AddMeta")]
        string SoapAddMeta(string sub, string pre, string obj);

        [OperationContract(Name = "AddLiteral")]
        string SoapAddLiteral(string sub, string pre, string literal);

        [OperationContract(Name = "GetData")]
        object SoapGetData(string uri);

        [OperationContract(Name = "GetRange")]
        object SoapGetRange(string uri, int start, int end);

        [OperationContract(Name = "DeleteData")]
        string SoapDeleteData(string uri);

        [OperationContract(Name = "GetMata")]
        string SoapGetMeta(string sub, string pre, string obj);

        [OperationContract(Name = "DeleteMeta")]
        string SoapDeleteMeta(string sub, string pre, string obj);
        #endregion
    }
}
