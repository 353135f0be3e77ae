using JalvaRel.PdExpert;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Classification
{
    /// <summary>
    /// Gathers the measurement files to classify, either one chosen file or files found under Path
    /// and Paths; IsAborted lets a long run be stopped.
    /// </summary>
    public class ClassInfoProviderContext : IAbortable
    {
        /// <summary>
        /// Расширения файлов АЭ-измерений в диапазоне УВЧ
        /// </summary>
        public const string EXT_UHF_ONLINE = ".msrt";

        /// <summary>
        /// Расширения файлов АЭ-измерений в диапазоне короны
        /// </summary>
        public const string EXT_AC_ONLINE = ".msac";

        /// <summary>
        /// Расширения файлов АЭ-измерений в диапазоне ВЧ
        /// </summary>
        public const string EXT_HF_ONLINE = ".mshf";

        /// <summary>
        /// Расширения файлов импульсов ЧР
        /// </summary>
        public const string EXT_TEV_ONLINE = ".mste";

        /// <summary>
        /// Считывать pdu
        /// </summary>
        public bool IncludePdu { get; set; } = true;

        /// <summary>
        /// Считывать ms
        /// </summary>
        public bool IncludeMs { get; set; } = true;

        /// <summary>
        /// Считывать dat
        /// </summary>
        public bool IncludeDat { get; set; } = true;

        public ClassInfoProviderContext(IClassifier classifier, ClassInfoProviderOption option)
        {
            Classifier = classifier;
            Option = option;
        }

        /// <summary>
        /// Принудительно включает только один файл. Остальные элементы поиска не учитываются.
        /// </summary>
        public string SelectedFile { get; set; }

        /// <summary>
        /// Показывает список файлов, отвелеченных для тестирования используя заданные критерии.
        /// </summary>
        /// <returns></returns>
        public List<string> GetPossibleFiles()
        {
            List<string> paths = new List<string>();
            // A non-empty SelectedFile wins over every folder and extension setting, and the list
            // then holds just that file.
            if (!string.IsNullOrEmpty(SelectedFile))
            {
                paths.Add(SelectedFile);
                return paths;
            }
            // Each folder is searched with all subfolders, so a folder nested in another listed
            // folder yields its files twice until Distinct runs.
            foreach (var path in EnumerateFolders())
            {
                List<string> pathsByMask = new List<string>();

                if (IncludeMs)
                    pathsByMask.AddRange(Directory.EnumerateFiles(path, "*.ms", SearchOption.AllDirectories));
                if (IncludePdu)
                {
                    // Each extension in PDU is searched separately, giving one directory walk per
                    // extension.
                    foreach (var pdu in PDU)
                    {
                        pathsByMask.AddRange(Directory.EnumerateFiles(path, "*" + pdu, SearchOption.AllDirectories));
                    }
                }
                if(IncludeDat)
                    pathsByMask.AddRange(Directory.EnumerateFiles(path, "*.dat", SearchOption.AllDirectories));

                paths.AddRange(pathsByMask);
            }
            // Distinct removes paths found through more than one folder or mask; the comparison is
            // ordinal, so paths differing only in letter case stay separate.
            return paths.Distinct().ToList();
        }
        /// <summary>
        /// This array is public and writable, so changing it changes the PDU search for every
        /// context.
        /// </summary>
        public static string[] PDU = new[]
        {
            EXT_UHF_ONLINE,
            EXT_AC_ONLINE,
            EXT_HF_ONLINE,
            EXT_TEV_ONLINE
        };
        /// <summary>
        /// Path is yielded first, then each non-empty entry of Paths; a null or empty Path or Paths
        /// is skipped without error.
        /// </summary>
        private IEnumerable<string> EnumerateFolders()
        {
            if (!string.IsNullOrEmpty(Path))
                yield return Path;

            if (Paths != null)
            {
                foreach (var p in Paths)
                {
                    if(!string.IsNullOrEmpty(p))
                        yield return p;
                }
            }
        }
        public ClassInfoProviderOption Option { get; set; }
        public string Path { get; set; }
        public string[] Paths { get; set; }
        public IClassifier Classifier { get; }
        public string Filter { get; set; }
        public bool IsAborted { get; set; }
    }
}
