using System.Collections.ObjectModel;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The override sets of PD expert rules, as the application keeps them in a file.
    /// </summary>
    public class PdExpertSettingsOverrideList
    {
        public ObservableCollection<PdExpertSettingsOverride> Items { get; set; } = new ObservableCollection<PdExpertSettingsOverride>();
    }
}
