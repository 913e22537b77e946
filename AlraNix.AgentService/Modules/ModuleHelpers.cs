/*
 * Finds IModule implementations at run time. LoadModules loads the managed DLLs in the program
 * folder into the default load context. GetAllInterfaceImplementations then creates an instance of
 * each loaded IModule type that has a public parameterless constructor, and keeps one per simple
 * type name. LoadModules must run first, or DLLs in the folder that are not yet loaded stay
 * unseen. InitModulesStartDate maps each kept module name to the current local time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AlraNix.Agent.Service.Modules
{
    public class ModuleHelpers
    {
        public static void LoadModules()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // Files are matched by name against each loaded assembly's manifest module, and the
            // comparison is case-sensitive, so DLLs that are already loaded are not loaded again.
            var loadedDll = AppDomain.CurrentDomain.GetAssemblies().Select(dll => dll.ManifestModule.Name).ToArray();

            // Files that are not managed assemblies are skipped.
            var dllsToLoad = root.GetFiles()
                                .Where(f => f.Extension.ToLowerInvariant() == ".dll"
                                            && !loadedDll.Contains(f.Name))
                                .ToArray()
                                .Select(f => f.FullName)
                                .Select(TryGetAssemblyName)
                                .Where(n => n != null);

            foreach (var dllToLoad in dllsToLoad)
            {
                // The path is rebuilt from the assembly's simple name plus .dll rather than taken
                // from the file.
                System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(root.FullName, dllToLoad.Name + ".dll"));
            }
        }

        private static AssemblyName TryGetAssemblyName(string path)
        {
            try
            {
                // Only metadata is read here. A native DLL throws BadImageFormatException and
                // yields null, while other exceptions propagate.
                return AssemblyName.GetAssemblyName(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }

        public static IEnumerable<IModule> GetAllInterfaceImplementations()
        {
            var result = new List<IModule>();

            var modules = AppDomain.CurrentDomain.GetAssemblies()
                                    .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                                    .Where(t => t.GetInterfaces().Contains(typeof(IModule))
                                                && t.GetConstructor(System.Type.EmptyTypes) != null)
                                    .Select(t => Activator.CreateInstance(t) as IModule)
                                    .GroupBy(x => x.GetType().Name);

            foreach (var module in modules)
            {
                if (module.Count() > 1)
                {
                    // In a clash, the first instance from another assembly wins; if all of them
                    // come from this assembly, none is kept.
                    var definedInExternalModule = module.FirstOrDefault(d => d.GetType().Assembly != Assembly.GetExecutingAssembly());
                    if (definedInExternalModule != null)
                    {
                        result.Add(definedInExternalModule);
                    }
                }
                else
                {
                    result.Add(module.First());
                }
            }

            return result;
        }

        public static Dictionary<string, System.DateTime> InitModulesStartDate()
        {
            var res = new Dictionary<string, System.DateTime>();
            // Each call creates new module instances again.
            var modules = GetAllInterfaceImplementations().ToArray();
            if (!modules.Any())
            {
                return res;
            }

            foreach (var module in modules.Select(m => m.GetType().Name))
            {
                if (res.ContainsKey(module))
                {
                    res[module] = System.DateTime.Now;
                }
                else
                {
                    res.Add(module, System.DateTime.Now);
                }
            }
            return res;
        }
    }
}
