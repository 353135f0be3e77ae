using System;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// What an element carries besides its geometry: name, group, link to another schematic and
    /// free settings.
    /// </summary>
    public class BaseCItemSettings
    {
        public string Name { get; set; }

        /// <summary>
        /// The group (<see cref="ItemGroup.Id"/>) the element belongs to.
        /// </summary>
        public Guid GroupId { get; set; }

        /// <summary>
        /// For a connection element: the id of the point it joins in another schematic.
        /// </summary>
        public Guid? ConnectionId { get; set; }

        public SettingsCollection Settings { get; set; } = new SettingsCollection();

        public BaseCItemSettings Clone()
        {
            var result = (BaseCItemSettings)MemberwiseClone();
            result.Settings = new SettingsCollection();
            result.Settings.Reset(Settings);
            return result;
        }
    }
}
