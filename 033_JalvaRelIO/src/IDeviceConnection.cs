namespace JalvaRel.IO
{
    /// <summary>
    /// A device, or a folder of it, that the program reaches the instrument through.
    /// </summary>
    public interface IDeviceConnection
    {
        string DeviceType { get; }

        /// <summary>
        /// The node's own connection; null where it has none (a folder then uses the one above it).
        /// </summary>
        ConnectionSettings SelectedConnection { get; set; }

        /// <summary>
        /// The connection in force: the node's own, else the nearest one above it.
        /// </summary>
        ConnectionSettings ValdConnection { get; }

        /// <summary>
        /// Stores SelectedConnection beside the node (connection.xml).
        /// </summary>
        void SaveConnectionSettings();

        /// <summary>
        /// Tells the views that the connection's display name changed.
        /// </summary>
        void ResetConnectionName();
    }
}
