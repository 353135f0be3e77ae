/*
 * Finds and instantiates concrete public implementations of a requested type, looking in
 * assemblies already in the process and in .dll and .exe files in the application directory.
 * LoadTypes scans the loaded assemblies first. It then filters directory files by the Ignore list,
 * by IgnorePattern, by a PE-header check for a CLR header and by whether a same-named file is
 * already loaded, and loads the rest with Assembly.LoadFile. Activale creates an instance of each
 * type through its parameterless constructor and skips types that fail. An error on one assembly
 * or file is swallowed so the scan goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace RENVITOR.Data.Utils
{
    /// <summary>
    /// 本地插件加载器
    /// </summary>
    public class PluginLoader
    {
        /// <summary>
        /// Serializes LoadTypes calls on this instance. Monitor locks are reentrant, so ActivaleAll
        /// can hold the lock while LoadTypes takes it again.
        /// </summary>
        private readonly object _lock = new object();

        #region Current
        private static PluginLoader current = new PluginLoader();

        /// <summary>
        /// Shared default instance; replacing it does not affect callers that already hold the old
        /// one.
        /// </summary>
        public static PluginLoader Current { get => current; set => current = value; }
        #endregion

        #region Ignore
        /// <summary>
        /// 忽略的文件名必须包含后缀
        /// </summary>
        public static List<string> Ignore { get; } = new List<string>();

        /// <summary>
        /// 默认为忽略System开头的文件
        /// </summary>
        public static string IgnorePattern { get; set; } = "System.";
        #endregion

        #region Not support

        /// <summary>
        /// Computed once when the class is first used; every scan searches this directory.
        /// </summary>
        private static readonly string baseDir = GetBaseDir();

        private static string GetBaseDir()
        {
            try
            {
                //使用非托管代码获取目录，单元测试下获取不到
                var parent = new FileInfo(Assembly.GetEntryAssembly().Location);
                // With no entry assembly, reading Location throws, and the catch falls back to the
                // AppDomain base directory.
                return parent.Directory.FullName;
            }
            catch
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public async Task<IEnumerable<T>> ActivaleAllAsync<T>() where T : class
        {
            // Only the type scan runs on the thread pool; instances are created later, as the
            // caller enumerates the result.
            var types = await Task.Run(() => LoadTypes(typeof(T)));
            return Activale<T>(types);
        }

        public IEnumerable<T> ActivaleAll<T>(SearchOption option = SearchOption.TopDirectoryOnly) where T : class
        {
            // Activale is an iterator, so the lock covers only the type scan. Instances are built
            // after this method returns, each time the result is enumerated, so enumerating it
            // twice creates new instances.
            lock (_lock)
            {
                {
                    var types = LoadTypes(typeof(T), option);
                    return Activale<T>(types);
                }
            }
        }

        public static IEnumerable<T> Activale<T>(IEnumerable<Type> types) where T : class
        {
            foreach (var t in types.Where(t => t != null))
            {
                var v = ActivaleOne<T>(t);
                if (v != null)
                {
                    yield return v;
                }
            }
        }

        private static T ActivaleOne<T>(Type type)
            where T : class
        {
            try
            {
                // Needs a public parameterless constructor. A type without one, a throwing
                // constructor, or an instance that does not cast to T all give null, which
                // Activale skips.
                return Activator.CreateInstance(type) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the PE headers to learn whether the file has a CLR runtime header. For a PE header
        /// at 0x80, the optional header starts at 0x98, and for PE32 the data directories start at
        /// 0xF8.
        /// </summary>
        private bool IsManagedAssembly(string fileName)
        {
            try
            {
                //这种方式き用了对文件(流)的占用，避免异常
                uint peHeader;
                ushort peFormat;
                uint[] clrHeaderArray = new uint[16];
                uint[] clrHeaderSizeArray = new uint[16];
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(fs))
                {
                    //PE Header starts @ 0x3C (60). Its a 4 byte header.  
                    fs.Position = 0x3C;
                    peHeader = reader.ReadUInt32();

                    //Moving to PE Header start location...  
                    fs.Position = peHeader;
                    // These eight reads cover 24 bytes, so fs.Position - 2 after the magic is read
                    // is the start of the optional header.
                    reader.ReadUInt32();
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    // Skips the signature and file header, then 0x60 bytes of optional header
                    // (0x70 for PE32+), to reach the data directories. Positions above 65535
                    // overflow Convert.ToUInt16 and fall into the catch.
                    ushort optMagic = reader.ReadUInt16();
                    peFormat = Convert.ToUInt16(Convert.ToUInt16(fs.Position - 2) + (optMagic == 0x20b ? 0x70 : 0x60));

                    //Moving to IMAGE_DIRECTORY_ENTRY_COMHEADER.      
                    fs.Position = peFormat;

                    //IMAGE_NUMBEROF_DIRECTORY_ENTRIES = 16  
                    for (int i = 0; i < 15; i++)
                    {
                        //223th Entry of the Structure (4Byte)  
                        clrHeaderArray[i] = reader.ReadUInt32();

                        //224th Entry of the Structure (4Byte)  
                        clrHeaderSizeArray[i] = reader.ReadUInt32();
                    }
                    // Index 14 of the data directory table is the CLR runtime header; a zero
                    // address there marks native code. Only the address is tested, not the size.
                    if (clrHeaderArray[14] == 0)
                    {
                        //if Image does not have a CLR Header, Returning False  
                        return false;
                    }
                    return true;
                }
            }
            catch
            {
                // Unreadable or malformed files count as managed, so the decision falls to
                // Assembly.LoadFile, whose failure the caller swallows.
                return true;
            }
        }

        public IEnumerable<Type> GetAssignableAssemblies(Type type, params Assembly[] assemblys)
        {
            return GetAssignableAssemblies(type, (IEnumerable<Assembly>)assemblys);
        }

        /// <summary>
        /// 适用于一个库中只有部分的类型可加载
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types fail to load, GetTypes throws; the types that did load are taken
                // from the exception, with the null slots for failed types removed.
                return e.Types.Where(t => t != null);
            }
        }

        private static string GetAsmName(Assembly asm)
        {
            try
            {
                // Returns the lower-cased file name from CodeBase for the IgnorePattern and Ignore
                // checks. If CodeBase throws, FullName is returned with its case unchanged, and
                // those checks then compare against the display name.
                return Path.GetFileName(asm.CodeBase)?.ToLowerInvariant();
            }
            catch
            {
                return asm.FullName;
            }
        }

        public List<Type> GetAssignableAssemblies(Type type, IEnumerable<Assembly> assemblys)
        {
            // Collects public, non-abstract types assignable to type, which includes type itself
            // when it is a public concrete class. Interfaces and abstract classes are left out.
            // Dynamic assemblies are skipped, and an exception inside one assembly drops that
            // assembly's remaining types.
            var result = new List<Type>();
            string pattern = IgnorePattern?.ToLowerInvariant();
            foreach (var asm in assemblys.Where(a => !a.IsDynamic))
            {
                try
                {
                    string asmName = GetAsmName(asm);
                    // Here IgnorePattern is matched case-insensitively at the start of the name,
                    // while LoadTypes matches it case-sensitively anywhere in the file name. With
                    // the default pattern, System.Xml.dll is skipped by both.
                    if (!string.IsNullOrEmpty(pattern) && asmName.StartsWith(pattern))
                    {
                        continue;
                    }

                    // Ignore entries are compared case-insensitively here but case-sensitively in
                    // LoadTypes.
                    if (Ignore.Any(i => i.ToLowerInvariant() == asmName))
                    {
                        continue;
                    }

                    foreach (var t in GetLoadableTypes(asm))
                    {
                        if (t.IsPublic && !t.IsAbstract && type.IsAssignableFrom(t))
                        {
                            result.Add(t);
                        }
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        public List<Type> LoadTypes(Type type, SearchOption option = SearchOption.TopDirectoryOnly)
        {
            lock (_lock)
            {
                List<Type> result = null;
                try
                {
                    // If this throws, result is still null, and the catch returns null rather than
                    // an empty list.
                    var assemblies = AppDomain.CurrentDomain.GetAssemblies();

                    result = new List<Type>();

                    //搜索待加载的引用文件
                    var dllFiles = Directory.EnumerateFiles(baseDir, "*.dll", option);
                    var exeFiles = Directory.EnumerateFiles(baseDir, "*.exe", option);
                    // Already-loaded assemblies are scanned first, so their types come before any
                    // from newly loaded files.
                    result.AddRange(GetAssignableAssemblies(type, assemblies));

                    //加载的文件名
                    var assemblyNames = assemblies.Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && File.Exists(a.Location)).Select(a => Path.GetFileName(a.Location).ToLowerInvariant()).Distinct().ToArray();

                    //加载程序集
                    foreach (var asm in dllFiles.Concat(exeFiles).Distinct().OrderBy(i => i))
                    {
                        try
                        {
                            //已经加载的就不加载了
                            var fileName = Path.GetFileName(asm);
                            if (Ignore.Contains(fileName))
                            {
                                continue;
                            }

                            if (!string.IsNullOrEmpty(IgnorePattern) && fileName.Contains(IgnorePattern))
                            {
                                continue;
                            }

                            if (!IsManagedAssembly(asm))
                            {
                                continue;
                            }

                            var lowerName = fileName.ToLowerInvariant();
                            // A file is skipped when its lower-cased name matches a loaded
                            // assembly's. With SearchOption.AllDirectories this also skips a
                            // same-named file in a subfolder.
                            if (assemblyNames.Any(f => f == lowerName))
                            {
                                continue;
                            }

                            // LoadFile keeps the assembly in the process; later scans find it
                            // among the loaded assemblies and skip the file by name.
                            var assembly = Assembly.LoadFile(asm);
                            result.AddRange(GetAssignableAssemblies(type, assembly));
                        }
                        catch
                        {
                        }
                    }
                    return result;
                }
                catch
                {
                    // Reached only when something outside the per-file try throws, such as listing
                    // the directory; the types found so far, possibly none, are returned.
                    return result;
                }
            }
        }
        #endregion
    }
}
