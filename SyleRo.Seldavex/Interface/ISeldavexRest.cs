/*
 * Maps POST, PUT, DELETE and GET with UriTemplate "*", so every path under the service reaches one
 * operation per verb, with request and response bodies passed as raw streams.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SyleRo.Seldavex.Interface
{
    [ServiceContract]
    public interface ISeldavexRest
    {
        [WebInvoke(Method="POST", UriTemplate = "*")]
        [OperationContract]
        Stream CreateAllUris(Stream stream);

        [WebInvoke(Method = "PUT", UriTemplate = "*")]
        [OperationContract]
        Stream UpdateAllUris(Stream stream);

        [WebInvoke(Method = "DELETE", UriTemplate = "*")]
        [OperationContract]
        Stream DeleteAllUris();

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "*")]
        Stream ReadAll();
    }
}
