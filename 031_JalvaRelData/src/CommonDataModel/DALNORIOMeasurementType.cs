namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// What a DALNORIO sensor channel measures (TransportMatrixHeader.DataType).
    /// </summary>
    public enum DALNORIOMeasurementType
    {
        Ae = 0,
        AeUhv = 1,
        Uhf = 2,
        Temp = 3,
        Humidity = 4,
        TempCase = 5,
        Taco = 6
    }
}
