namespace JalvaRel.Data
{
    /// <summary>
    /// One entry of a device's internal event log: its id, first and last time, repeat count, event code and
    /// description.
    /// </summary>
    public class DeviceLogEntry
    {
        public int Id { get; set; }

        public string Time { get; set; }

        public string LastTime { get; set; }

        public int Repeat { get; set; }

        public int Code { get; set; }

        public string Desc { get; set; }
    }
}
