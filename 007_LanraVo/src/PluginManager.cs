using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace LanraVo
{
    /// <summary>
    /// Scans a folder for add-on assemblies and creates instances of the types they expose; holds
    /// no state, so every member is static.
    /// </summary>
    public class PluginManager
    {
        /// <summary>
        /// Records where a matching type lives so it can be created later without keeping the
        /// Assembly object.
        /// </summary>
        public struct Plugin
        {
            public string AssemblyPath;
            public string TypeName;
        }

        /// <summary>
        /// The interface is matched by name with case ignored; a type matching nothing is left out,
        /// and an empty folder gives an empty list.
        /// </summary>
        public static List<Plugin> LoadPlugins(string path, string strInterface)
        {
            List<Plugin> list = new List<Plugin>();

            // Load each assembly in the path directory
            foreach (string dllPath in Directory.GetFiles(path))
            {
                // Every file in the folder is loaded, so a file that is not an assembly makes
                // LoadFrom throw and stops the whole scan.
                Assembly assembly = Assembly.LoadFrom(dllPath);
                // GetTypes throws if any type in the assembly cannot be loaded, which also ends
                // the scan.
                foreach (Type t in assembly.GetTypes())
                {
                    // If the type in this plugin assembly isn't public or is abstract, ignore it.
                    if (!t.IsPublic || (t.Attributes & TypeAttributes.Abstract) == TypeAttributes.Abstract)
                        continue;
                    if (t.GetInterface(strInterface, true) != null)
                    {
                        Plugin plugin = new Plugin();
                        plugin.AssemblyPath = assembly.Location;
                        plugin.TypeName = t.FullName;
                        list.Add(plugin);
                    }
                }
                assembly = null;
            }

            return list;          
        }

        /// <summary>
        /// Unlike the single-contract overload, this one only reads files whose names end in "dll",
        /// and a type that matches either contract is listed once.
        /// </summary>
        public static List<Plugin> LoadPlugins(string path, string strInterface, string strInterface2)
        {
            List<Plugin> list = new List<Plugin>();

            // Load each assembly in the path directory
            foreach (string dllPath in Directory.GetFiles(path, "*dll"))
            {
                Assembly assembly = Assembly.LoadFrom(dllPath);
                foreach (Type t in assembly.GetTypes())
                {
                    // If the type in this plugin assembly isn't public or is abstract, ignore it.
                    if (!t.IsPublic || (t.Attributes & TypeAttributes.Abstract) == TypeAttributes.Abstract)
                        continue;
                    if ((t.GetInterface(strInterface, true) != null) || (t.GetInterface(strInterface2, true) != null))
                    {
                        Plugin plugin = new Plugin();
                        plugin.AssemblyPath = assembly.Location;
                        plugin.TypeName = t.FullName;
                        list.Add(plugin);
                    }
                }
                assembly = null;
            }

            return list;
        }

        /// <summary>
        /// LoadFrom is given the path recorded by LoadPlugins; CreateInstance calls the
        /// parameterless constructor and returns null if the type name is not found.
        /// </summary>
        public static object CreateInstance(Plugin plugin)
        {
            Assembly assembly = Assembly.LoadFrom(plugin.AssemblyPath);
            return assembly.CreateInstance(plugin.TypeName);
        }

    }
}
