namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// The keys of the values an online test keeps (OnlineTestValueStorage): the PD values of the selected channel
    /// (charge, pulse count, PDI), the test voltage and what the test instruments and the device measure besides.
    /// </summary>
    public enum OnlineTestParameter
    {
        Q02 = 0,
        PulseCount = 1,
        Pdi = 2,
        Voltage = 3,
        Current = 4,
        Frequency = 5,
        Temperature = 6,
        Humidity = 7,
        WindingTemperature = 8
    }
}
