/*
 * Translates the raw metadata keys produced by the file readers into ontology attribute URIs built
 * from the Namespaces prefixes, and drops any key it has no mapping for. The static table is
 * shared by all callers and is not changed after initialisation. MapMetaToOntology copies each
 * value under its mapped key and falls back to an empty dictionary when building the result
 * throws.
 */
using System;
using System.Collections.Generic;
using SyleRo.Seldavex.Core;

namespace SyleRo.Seldavex.DataSpaceEngines.BinaryDSE.FileMetaDataReader
{
    /// <summary>
    /// The table holds the keys of both the MP3 and the image reader; Year, CreationDate and
    /// DateTaken all share the same dces date target.
    /// </summary>
    public class MetaDataMapper
    {
        /// <summary>
        /// Holds mapping informatino between produced meta information of embeded file data and their corresponding ontology attributes. <br/>
        /// Key: Raw file meta data Key. <br/>
        /// Value: The ontology attribute Key, which maps to Key. <br/>
        /// E.g., in a given mp3 the Title attribute is embeded, with a corresponding ontology description/meaning of dcterms:title
        /// </summary>
        private static readonly IDictionary<string, string> Mapping = new Dictionary<string, string>
                                                                          {
                                                                              //General file meta
                                                                              {"Title", Namespaces.DublinCoreDces + "title"},
                                                                              {"Artist", Namespaces.MusicOntology + "singer"},
                                                                              {"Album", Namespaces.MusicOntology + "album"},
                                                                              {"Year", Namespaces.DublinCoreDces + "date"},
                                                                              {
                                                                                  "Comment", Namespaces.DublinCoreDces + "description"
                                                                                  },
                                                                              {"Genre", Namespaces.MusicOntology + "genre"},
                                                                              {"Producer", Namespaces.DublinCoreDces + "publisher"},
                                                                              {"CreationDate", Namespaces.DublinCoreDces + "date"},
                                                                              {
                                                                                  "ModDate", Namespaces.DublinCoreTerms + "modified"
                                                                                  },
                                                                              {"Author", Namespaces.SyleroSeldavexMeta + "author"},
                                                                              {"Creator", Namespaces.DublinCoreDces + "creator"},
                                                                              {
                                                                                  "Keywords", Namespaces.SyleroSeldavexMeta + "keywords"
                                                                                  },
                                                                              {"Subject", Namespaces.DublinCoreDces + "subject"},
                                                                              {
                                                                                  "Copyright", Namespaces.DublinCoreTerms + "licence"
                                                                                  },
                                                                              {
                                                                                  "DateTaken", Namespaces.DublinCoreDces + "date"
                                                                                  },
                                                                              {
                                                                                  "CameraModel", Namespaces.SyleroSeldavexMeta + "cameraModel"
                                                                                  },
                                                                              {
                                                                                  "ApplicationName",
                                                                                  Namespaces.SyleroSeldavexMeta + "applicationName"
                                                                                  },
                                                                              {
                                                                                  "CameraManufacturer",
                                                                                  Namespaces.SyleroSeldavexMeta + "cameraManufacturer"
                                                                                  },
                                                                              {
                                                                                  "Rating", Namespaces.SyleroSeldavexMeta + "rating"
                                                                                  }
                                                                          };


        /// <summary>
        /// Walks the input keys and keeps only those found in Mapping; e.g. {Title: Song, Foo: x}
        /// gives {dces title URI: Song}, and Foo is dropped. Values are copied unchanged.
        /// </summary>
        public static IDictionary<string, string> MapMetaToOntology(IDictionary<string, string> meta)
        {
            try
            {
                // A new dictionary is created on each call, so callers can modify the result
                // without affecting the table.
                IDictionary<string, string> mappedFileMeta = new Dictionary<string, string>();
                //meta raw data keys
                foreach (string key in meta.Keys)
                {
                    // Add is used rather than the indexer, so two input keys with the same target,
                    // such as Year and CreationDate, throw ArgumentException on the second key.
                    if (Mapping.ContainsKey(key))
                        mappedFileMeta.Add(Mapping[key], meta[key]);
                }

                return mappedFileMeta;
            }
            catch (ArgumentNullException)
            {
                // An ArgumentNullException, as ContainsKey raises for a null key, also ends in an
                // empty result.
                return new Dictionary<string, string>();
            }
            catch (ArgumentException)
            {
                // Any such failure discards everything mapped so far, and the caller gets an empty
                // dictionary rather than a partial one.
                return new Dictionary<string, string>();
            }
        }
    }
}
