using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace netExtensionLib.Plugin
{
    /// <summary>
    /// Finds plug-in types: public, non-abstract types assignable to a given type, in the loaded assemblies and
    /// in the .dll/.exe files of the program folder.
    /// </summary>
    public class PluginLoader
    {
        private readonly object _lock = new object();

        public static PluginLoader Current { get; set; } = new PluginLoader();

        /// <summary>
        /// Folder searched for plug-in files (the program folder by default).
        /// </summary>
        public string BaseDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public List<Type> GetAssignableAssemblies(Type type, IEnumerable<Assembly> assemblies)
        {
            var result = new List<Type>();
            foreach (var asm in assemblies.Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch
                {
                    continue;
                }
                result.AddRange(types.Where(t => t.IsPublic && !t.IsAbstract && type.IsAssignableFrom(t)));
            }
            return result;
        }

        /// <summary>
        /// Files whose assembly is loaded already are not loaded again; a file that does not load is skipped.
        /// </summary>
        public List<Type> LoadTypes(Type type, SearchOption option = SearchOption.TopDirectoryOnly)
        {
            lock (_lock)
            {
                var loaded = AppDomain.CurrentDomain.GetAssemblies();
                var result = GetAssignableAssemblies(type, loaded);
                var names = new HashSet<string>(loaded.Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
                var files = Directory.EnumerateFiles(BaseDirectory, "*.dll", option).Concat(Directory.EnumerateFiles(BaseDirectory, "*.exe", option));
                foreach (var file in files.OrderBy(f => f))
                {
                    try
                    {
                        var name = AssemblyName.GetAssemblyName(file);
                        if (!names.Add(name.Name))
                        {
                            continue;
                        }
                        result.AddRange(GetAssignableAssemblies(type, new[] { Assembly.LoadFrom(file) }));
                    }
                    catch
                    {
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// One new instance of each plug-in type of T that has a public parameterless constructor.
        /// </summary>
        public IEnumerable<T> ActivaleAll<T>(SearchOption option = SearchOption.TopDirectoryOnly) where T : class
        {
            foreach (var type in LoadTypes(typeof(T), option))
            {
                T item = null;
                try
                {
                    item = Activator.CreateInstance(type) as T;
                }
                catch
                {
                }
                if (item != null)
                {
                    yield return item;
                }
            }
        }
    }
}
