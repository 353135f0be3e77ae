/*
 * Describes one level of a classifier cascade: network bytes, a class list and an optional next
 * level in Cascade. Settings round-trip as UTF-8 text produced by the XML serialization
 * extensions. The network instance and the three lookup tables are not serialized; each is built
 * on first read under one shared lock and then cached. Once built they are never rebuilt, so later
 * changes to Net or CascadeClasses are not reflected.
 */
using Accord.Neuro;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Classification
{
    public class CascadeSettings
    {
        /// <summary>
        /// Guards every lazy cache. C# locks are reentrant, so ClassMappingsIndex can read
        /// ClassMappings while already holding it.
        /// </summary>
        private readonly object _lock = new object();
        private Accord.Neuro.ActivationNetwork _instance = null;
        private Dictionary<string, CascadeClassInfo> _cascadeClassesIndex = null;
        private Dictionary<int, ClassMapping> _classMappingsIndex = null;
        private Dictionary<string, ClassMapping> _classMappings = null;
        public const string NOCLASS = "#NOCLASS";

        public byte[] Save()
        {
            return Encoding.UTF8.GetBytes(this.StringSerializeAs<CascadeSettings>());
        }

        public static CascadeSettings Load(byte[] data)
        {
            return Encoding.UTF8.GetString(data).StringDeserializeAs<CascadeSettings>();
        }

        public byte[] Net { get; set; }

        [XmlIgnore]
        public ActivationNetwork Instance
        {
            get
            {
                lock (_lock)
                {
                    // With no bytes and nothing cached, the result is null rather than an
                    // exception.
                    if (_instance == null && Net == null) return null;

                    if (_instance == null)
                    {
                        using (var ms = new MemoryStream(Net))
                            _instance = Network.Load(ms) as ActivationNetwork;
                    }

                    return _instance;
                }
            }
        }

        public List<CascadeClassInfo> CascadeClasses { get; set; }

        public void Check()
        {
            // Reading both properties forces the indexes to build. They stay null, and this
            // throws, when CascadeClasses is null.
            if (CascadeClassesIndex == null || ClassMappingsIndex == null) throw new Exception("Can't build index");
        }

        [XmlIgnore]
        public Dictionary<string, CascadeClassInfo> CascadeClassesIndex
        {
            get
            {
                lock (_lock)
                {
                    if (_cascadeClassesIndex == null && CascadeClasses != null)
                    {
                        _cascadeClassesIndex = new Dictionary<string, CascadeClassInfo>();

                        foreach (var cl in CascadeClasses)
                        {
                            // If class names repeat, the first entry wins and later ones are
                            // skipped.
                            if (!_cascadeClassesIndex.ContainsKey(cl.Class)) _cascadeClassesIndex.Add(cl.Class, cl);
                        }
                    }

                    return _cascadeClassesIndex;
                }
            }
        }

        [XmlIgnore]
        public Dictionary<int, ClassMapping> ClassMappingsIndex
        {
            get
            {
                lock (_lock)
                {
                    if (_classMappingsIndex == null && ClassMappings != null)
                    {
                        _classMappingsIndex = new Dictionary<int, ClassMapping>();

                        foreach (var mapping in ClassMappings.Values)
                        {
                            // Inverts ClassMappings so a network output index leads back to its
                            // class name.
                            if (!_classMappingsIndex.ContainsKey(mapping.Class)) _classMappingsIndex.Add(mapping.Class, mapping);
                        }
                    }

                    return _classMappingsIndex;
                }
            }
        }


        [XmlIgnore]
        public Dictionary<string, ClassMapping> ClassMappings
        {
            get
            {
                lock (_lock)
                {
                    if (CascadeClasses != null && _classMappings == null)
                    {
                        _classMappings = new Dictionary<string, ClassMapping>();

                        // Only flagged classes get output indices; if none are flagged, every
                        // class does. Example: A(flagged), B, C(flagged) gives A=0 and C=1.
                        var classes = CascadeClasses.Where(c => c.IsCascadeClass).ToArray();
                        if (classes.Length == 0) classes = CascadeClasses.ToArray();

                        for (int i = 0; i < classes.Length; i++)
                        {
                            // Indices follow list order. A repeated name makes Dictionary.Add
                            // throw here.
                            _classMappings.Add(classes[i].Class, new ClassMapping() { Class = i, Name = classes[i].Class });
                        }

                        // A single class is paired with NOCLASS at index 1, so the mapping always
                        // has at least two outputs, e.g. A=0, #NOCLASS=1.
                        if (_classMappings.Count == 1)
                        {
                            _classMappings.Add(NOCLASS, new ClassMapping() { Class = 1, Name = NOCLASS });
                        }
                    }

                    return _classMappings;
                }
            }
        }

        public CascadeSettings Cascade { get; set; }
        public bool AllSampleTraining { get; set; }

        public void GetDescription(StringBuilder builder, int level)
        {
            var classes = CascadeClasses.Where(c => c.Class != NOCLASS);
            builder.AppendLine($"{level}). {string.Join(",", classes)}");

            if (Cascade != null)
            {
                // Each nested cascade prints one level deeper, producing lines "1). …", "2). …"
                // down the chain.
                ++level;
                Cascade.GetDescription(builder, level);
            }
        }
    }

    
}
