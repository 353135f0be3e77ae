using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.PdExpert;

namespace TORROZO.Conversion
{
    /// <summary>
    /// The PD types of a device's channels from the PD expert's defects, for the data files. A defect stands for a
    /// type when one of its tags is the type's name (corona, floating, surface, inter, particle, noise; any case);
    /// a found defect without such a tag counts as unknown. A type's probability is the largest reliability (%) of
    /// its found defects on the channel. The expert's unclassified item is left out.
    /// </summary>
    public class PDExpertTools
    {
        private readonly PdExpertSettings _settings;

        public PDExpertTools(PdExpertSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// One Possibility per analysed channel; null without a device or settings.
        /// </summary>
        public List<Possibility> GetPossibility(IPdDevice<IComplexPulse> device)
        {
            if (device == null || _settings == null)
                return null;
            return GetPossibility(new PdExpert().Analize(device, _settings));
        }

        public static List<Possibility> GetPossibility(PdExpertResult result)
        {
            var list = new List<Possibility>();
            foreach (var channel in result.Groups)
            {
                var possibility = new Possibility(channel.Key);
                var found = channel.Value.SelectMany(d => d.DefectDescription).SelectMany(d => d.Items)
                    .Where(i => i.IsDefect && i.Defect != null && i.Defect.Id != int.MaxValue);
                foreach (var item in found)
                {
                    var type = GetPdType(item.Defect);
                    var value = (byte)Math.Max(0, Math.Min(100, Math.Round(item.DefectReliability)));
                    if (!possibility.Value.TryGetValue(type, out var known) || known < value)
                        possibility.Value[type] = value;
                }
                list.Add(possibility);
            }
            return list;
        }

        private static PDType GetPdType(PdDefect defect)
        {
            var names = Enum.GetNames(typeof(PDType)).Where(n => n != nameof(PDType.normal));
            var name = (defect.Tags ?? new List<string>())
                .Select(t => names.FirstOrDefault(n => string.Equals(n, t?.Trim(), StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(n => n != null);
            return name == null ? PDType.unknown : (PDType)Enum.Parse(typeof(PDType), name);
        }
    }
}
