using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

using System.IO;

namespace LanraVo
{
    /// <summary>
    /// Holds what is needed to find a plugin type again later, so callers can keep results without
    /// holding a loaded Assembly.
    /// </summary>
    public class PluginManager
    {
        public struct Plugin
        {
            /// <summary>
            /// Taken from Assembly.Location, so it is the full path of the file that was loaded.
            /// </summary>
            public string AssemblyPath;
            /// <summary>
            /// The namespace-qualified type name, which CreateInstance passes back to
            /// Assembly.CreateInstance.
            /// </summary>
            public string TypeName;
        }

        /// <summary>
        /// This function will look in the assemblies in the given 
        /// folder for classes that implement a particular interface.
        /// </summary>
        /// <param name="path">The path of the directory to look in</param>
        /// <param name="strInterface">The name of the interface to look for</param>
        public static List<Plugin> LoadPlugins(string path, string strInterface)
        {
            // A list to hold the classes that implement the interface
            List<Plugin> foundPlugins = new List<Plugin>();

            //Get all the files in the given directory with a .DLL extension
            string[] files = Directory.GetFiles(path, "*.dll");

            //For each file found, load the assembly
            foreach (string file in files)
            {
                // Any file that is not a .NET assembly makes LoadFrom throw, which ends the whole
                // scan with no partial result.
                Assembly asm = Assembly.LoadFrom(file);

                //Once the assembly is loaded, get its list of types
                Type[] types = asm.GetTypes();

                // GetTypes throws ReflectionTypeLoadException if any type's dependencies cannot be
                // resolved. Nested types report IsPublic as false, so they are never picked up.
                foreach (Type type in types)
                {
                    // To make sure we only get classes that aren't private or abstract we 
                    // check whether the class is public and not abstract
                    if (type.IsPublic && !type.IsAbstract)
                    {
                        //Once we know we have a public, non-abstract class we check its interface
                        // and add it to the list if it matches
                        if (type.GetInterface(strInterface, true) != null)
                        {
                            // A new struct is filled for each match, so the entries in the list
                            // share no state.
                            Plugin newPlugin = new Plugin();

                            newPlugin.AssemblyPath = asm.Location;
                            newPlugin.TypeName = type.FullName;

                            foundPlugins.Add(newPlugin);
                        }
                    }
                }

                asm = null;
            }

            // An empty folder, or one with no matching classes, gives an empty list, not null.
            return foundPlugins;
        }

        /// <summary>
        /// This function will look in the assemblies in the given 
        /// folder for classes that implement either of two interfaces
        /// </summary>
        /// <param name="path">The path of the directory to look in</param>
        /// <param name="strInterface">The name of the first interface to look for</param>
        /// <param name="strInterface2">The name of the second interface to look for</param>
        public static List<Plugin> LoadPlugins(string path, string strInterface, string strInterface2)
        {
            // A list to hold the classes that implement the interface
            List<Plugin> foundPlugins = new List<Plugin>();

            //Get all the files in the given directory ending in DLL
            string[] files = Directory.GetFiles(path, "*dll");

            //For each file found, load the assembly
            foreach (string file in files)
            {
                // Same failure rules as the single-interface scan: a bad file or an unresolvable
                // type throws and stops the scan.
                Assembly asm = Assembly.LoadFrom(file);

                //Once the assembly is loaded, get its list of types
                Type[] types = asm.GetTypes();

                // A class that implements both interfaces is added once, because the second check
                // is skipped when the first matches.
                foreach (Type type in types)
                {
                    // To make sure we only get classes that aren't private or abstract we 
                    // check whether the class is public and not abstract
                    if (type.IsPublic && !type.IsAbstract)
                    {
                        //Once we know we have a public, non-abstract class we check its interfaces
                        // and add it to the list if either matches
                        if (type.GetInterface(strInterface, true) != null || type.GetInterface(strInterface2, true) != null)
                        {
                            Plugin newPlugin = new Plugin();

                            newPlugin.AssemblyPath = asm.Location;
                            newPlugin.TypeName = type.FullName;
                            foundPlugins.Add(newPlugin);
                        }
                    }
                }

                asm = null;
            }

            // Entries follow file order, then type order within each assembly.
            return foundPlugins;
        }

        /// <summary>
        /// This function will load the plugin's assembly and create an instance of the class
        /// </summary>
        /// <param name="plugin">The plugin to create an instance of</param>
        /// <returns>The requested class item param.</returns>
        public static object CreateInstance(Plugin plugin)
        {
            //grab the assembly information from the plugin
            Assembly asm = System.Reflection.Assembly.LoadFrom(plugin.AssemblyPath);

            //create instance of the plugin
            return asm.CreateInstance(plugin.TypeName);
        }
    }
}
