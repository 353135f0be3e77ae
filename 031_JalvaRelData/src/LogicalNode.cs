namespace JalvaRel.Data
{
    /// <summary>
    /// The high-voltage equipment and the test position a measurement belongs to.
    /// </summary>
    public class LogicalNode
    {
        public string HVEquipmentName { get; set; }
        public string HVEquipmentCode { get; set; }
        public string TestPositionName { get; set; }
        public string TestPositionCode { get; set; }
    }
}
