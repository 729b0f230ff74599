using System.Collections.Generic;
using VDS.RDF;

namespace SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores.DataStorages.MetaStorages
{
    /// <summary>
    /// Statements keyed by their statement id, in the order they were created.
    /// </summary>
    public interface IMetaStorage
    {
        IDictionary<string, Triple> ReadAll();
        Triple Read(string id);
        string Create(Triple statement);
        bool Update(string id, Triple statement);
        bool Delete(string id);
        bool DeleteAll();
        bool DeleteAll(IEnumerable<string> ids);
        bool Exists(string id);
    }
}
