using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SyleRo.Seldavex.Core.DataSpaceEngines
{
    /// <summary>
    /// The engines found in the plug-in folder (app setting pluginsFolder, relative to the base
    /// folder unless absolute), by simple type name. The folder is read once, on first use.
    /// </summary>
    public static class DataSpaceEnginesRegistry
    {
        private static readonly Lazy<IDictionary<string, Type>> Engines =
            new Lazy<IDictionary<string, Type>>(() => FindDataSpaceEngines(ConfigurationManager.AppSettings["pluginsFolder"]));

        public static IDictionary<string, Type> RegisteredDataSpaceEngines
        {
            get { return Engines.Value; }
        }

        /// <summary>
        /// Every public, concrete engine type with a parameterless constructor in the folder's
        /// assemblies.
        /// </summary>
        private static IDictionary<string, Type> FindDataSpaceEngines(string pluginsFolder)
        {
            var engines = new Dictionary<string, Type>();
            if (string.IsNullOrEmpty(pluginsFolder))
                return engines;
            var folder = Path.Combine(Tools.BaseDir, pluginsFolder);
            if (!Directory.Exists(folder))
                return engines;
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                foreach (var type in ExportedTypes(Assembly.LoadFrom(file)))
                {
                    if (typeof(IDataSpaceEngine).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                        engines[type.Name] = type;
                }
            }
            return engines;
        }

        private static IEnumerable<Type> ExportedTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
            catch (FileNotFoundException)
            {
                // A library whose own references are missing holds no engine we could run.
                return Enumerable.Empty<Type>();
            }
        }
    }
}
