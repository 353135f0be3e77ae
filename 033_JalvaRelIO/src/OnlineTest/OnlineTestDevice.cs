namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// A test instrument an online test reads besides the PD device: its kind (Key, see OnlineTestEnviroment) and how it
    /// is reached.
    /// </summary>
    public class OnlineTestDevice
    {
        public string Key { get; set; }

        public ConnectionSettings Connection { get; set; } = new ConnectionSettings();
    }
}
