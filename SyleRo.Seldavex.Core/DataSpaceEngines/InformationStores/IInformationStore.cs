/*
 * Contract for a store that keeps untyped items and, apart from them, meta statements, each under
 * its own string id. The create methods return the id by which the other methods address that
 * entry.
 */
using System;
using System.Collections.Generic;
using VDS.RDF;

namespace SyleRo.Seldavex.Core.DataSpaceEngines.InformationStores
{
    /// <summary>
    /// A store of items under one URI, with its own meta statements.
    /// </summary>
    public interface IInformationStore
    {
        Uri Uri { get; set; }

        string Create(object item);
        object Read(string itemId);
        bool Update(string itemId, object item);
        bool Delete(string itemId);
        bool Exists(string itemId);

        string CreateMeta(Triple stmt);
        Triple ReadMeta(string metaId);
        IDictionary<string, Triple> ReadMeta();
        bool UpdateMeta(string metaId, Triple stmt);
        bool DeleteMeta(string metaId);
        bool ExistsMeta(string metaId);
    }
}
