using AlraNix.Domain.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Reflection;

namespace AlraNix.Domain.Helpers
{
	/// <summary>
	/// Loads report plug-in assemblies and caches instances of their module types.
	/// </summary>
	public static class ReportHelper
    {
        public static IEnumerable<ICustomReportModule> Modules { get; set; }
     
        public static IEnumerable<ICustomTaskReportModule> TaskModules { get; set; }

        /// <summary>
        /// Загружаем модули кастомных отчётов
        /// </summary>
        public static void InitCustomReports()
        {
            //загружаем все dll в папку CustomReports
            var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
			if (!string.IsNullOrEmpty(basePath))
			{
				// Turns the code base URI into a Windows path of the app root, lower-cased, then
				// appends CustomReports.
				basePath = basePath.ToLower()
				.Replace(@"file:\", "")
				.Replace(@"\bin", "");
				basePath = $@"{basePath}\CustomReports";
				DirectoryInfo di = new DirectoryInfo(basePath);

				var loadedDll = AppDomain.CurrentDomain.GetAssemblies().Select(dll => dll.ManifestModule.Name).ToArray();
				// Files whose name matches an already loaded module are skipped to avoid loading
				// the same assembly twice.
				var dlls = WalkDirectoryTree(di).Where(f => !loadedDll.Contains(f.Name)).Select(f => f.FullName);

				// Each file is loaded by its path, as the loader does not probe this folder for a
				// name.
				foreach (var dll in dlls)
				{
					System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
				}
			}
		}

		private static IEnumerable<FileInfo> WalkDirectoryTree(DirectoryInfo root)
		{
			var files = new List<FileInfo>();
			// First, process all the files directly under this folder
			try
			{
				// Unreadable folders are skipped; GetDirectories below is not guarded and can
				// still throw.
				files.AddRange(root.GetFiles("*.dll"));
			}
			catch
			{
				// This is thrown if even one of the files requires permissions greater
				// than the application provides.
				//just ignore any files requiring permissions
			}

			// Now find all the subdirectories under this directory.
			var subDirs = root.GetDirectories();

			foreach (DirectoryInfo dirInfo in subDirs)
			{
				// Resursive call for each subdirectory.
				files.AddRange(WalkDirectoryTree(dirInfo));
			}

			return files;
		}

		public static IEnumerable<ICustomReportModule> GetCustomReportImplementation()
        {
            // An empty cache is rebuilt on every call, so having no modules costs a full scan each
            // time.
            if (Modules != null && Modules.Any())
            {
                return Modules;
            }

            var list = new List<ICustomReportModule>();
            foreach (var s in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Only types with a public parameterless constructor are created; an assembly
                    // whose types fail to load is skipped whole.
                    var myTypes = s.GetTypes().Where(t => t.GetInterfaces().Contains(typeof(ICustomReportModule)) && t.GetConstructor(Type.EmptyTypes) != null);
                    var mt = myTypes.Select(t => Activator.CreateInstance(t) as ICustomReportModule);

                    list.AddRange(mt);
                }
                catch 
                {
					//in case any new libs does not match interface
					//not need to break operation
				}
            }

            Modules = list;
            return Modules;

        }

        public static IEnumerable<ICustomTaskReportModule> GetCustomTaskReportImplementation()
        {
            if (TaskModules != null && TaskModules.Any())
            {
                return TaskModules;
            }

            // Unlike the report scan, a type-load failure in any assembly throws here.
            var myTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly => assembly.GetTypes()).Where(t => t.GetInterfaces().Contains(typeof(ICustomTaskReportModule)) && t.GetConstructor(Type.EmptyTypes) != null); //exclude class without parameterless constructor
            // Deferred query: instances are created anew on each enumeration of TaskModules.
            TaskModules = myTypes.Select(t => Activator.CreateInstance(t) as ICustomTaskReportModule);

            return TaskModules;
        }
    }
}
