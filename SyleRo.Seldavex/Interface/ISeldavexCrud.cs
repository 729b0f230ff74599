/*
 * A WCF contract with four string operations on a URI; Update also takes a value, and each
 * operation keeps its method name.
 */
using System.ServiceModel;

namespace SyleRo.Seldavex.Interface
{
    public interface ISeldavexCrud
    {
        [OperationContract(Name = "Create")]
        string Create(string uri);

        [OperationContract(Name = "Read")]
        string Read(string uri);

        [OperationContract(Name = "Update")]
        string Update(string uri, string value);

        [OperationContract(Name = "Delete")]
        string Delete(string uri);
    }
}
