/*
 * Maps the configuration section's two child elements to typed accessors: where service meta is
 * stored, and the default schema validation scope. Each accessor looks its element up by the name
 * in its ConfigurationProperty attribute and casts it to that element's type.
 */
using System.Configuration;

namespace SyleRo.Seldavex.Core.Configuration
{
    /// <summary>
    /// The section syleRo/dataGridService:
    /// &lt;defaultServiceMetaDataStorage storageType="File"/&gt; and
    /// &lt;defaultSchemaScope scope="element"/&gt;.
    /// </summary>
    public class SeldavexSectionHandler : ConfigurationSection
    {
        [ConfigurationProperty("defaultServiceMetaDataStorage")]
        public ServiceMetaDataStorageConfigSection DefaultServiceMetaDataStorageConfigSection
        {
            get { return (ServiceMetaDataStorageConfigSection)this["defaultServiceMetaDataStorage"]; }
        }

        [ConfigurationProperty("defaultSchemaScope")]
        public SchemaScopeConfigSection DefaultSchemaScopeConfigSection
        {
            get { return (SchemaScopeConfigSection)this["defaultSchemaScope"]; }
        }
    }

    public class ServiceMetaDataStorageConfigSection : ConfigurationElement
    {
        /// <summary>
        /// A missing storageType attribute reads as "File", so callers never get an empty storage
        /// type.
        /// </summary>
        [ConfigurationProperty("storageType", DefaultValue = "File")]
        public string StorageType
        {
            get { return (string)this["storageType"]; }
        }
    }

    public class SchemaScopeConfigSection : ConfigurationElement
    {
        /// <summary>
        /// The default schema validation scope, or null when none is set.
        /// </summary>
        [ConfigurationProperty("scope")]
        public string ScopeAttribute
        {
            get
            {
                var scope = (string)this["scope"];
                // Turns both a missing and an empty attribute into null, so callers need test only
                // for null to see that no default scope is set.
                return string.IsNullOrEmpty(scope) ? null : scope;
            }
        }
    }
}
