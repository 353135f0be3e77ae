using System;
using System.IO;
using System.Runtime.InteropServices;


namespace TORROZO.Conversion.NorreLixTransform
{
  #region Enums

  /// <summary>
  /// Codes start at 1, so a zero byte in amplitudeUnit matches no member.
  /// </summary>
  public enum AmplitudeUnit : byte
  {
    dB = 1,
    dBm = 2,
    dBmV = 3,
    dBuV = 4,
    V = 5,
    mV = 6,
    uV = 7,
    percent = 8,
    A = 9,
    mA = 10,
    uA = 11,
    Ohm = 12,
    mOhm = 13,
    uOhm = 14,
    mPerSqrSecond = 15,
    mm = 16,
    degreeC = 17,
    degreeF = 18,
    Pa = 19,
    C = 20,
    mC = 21,
    uC = 22,
    nC = 23,
    pC = 24,
  }

  /// <summary>
  /// 0xFE and 0xFF sit at the top of the byte range, apart from the class codes 1 to 9.
  /// </summary>
  public enum DatFileClass : byte
  {
    Corona = 0x01,
    Floating = 0x02,
    Surface = 0x03,
    Internal = 0x04,
    Particle = 0x05,
    External = 0x06,
    Repetitive = 0x07,
    FloatingNarrow = 0x08,
    Vibration = 0x09,
    Unloaded = 0xFE,
    Undefined = 0xFF,
  }

  /// <summary>
  /// Скорее всего, это код кодирования данных в базе данных электрооборудования
  /// из-за этого нумерация не начинается с 1
  /// Чтобы использовать эту нумерацию, код должен сдвигать значения данного перечисления вправо на единицу
  /// Вообще списки перечислений никак не регламентируются в структуре dat fileов, так что
  /// использование одного и того же enum значения в разных местах может не совпадать
  /// в плане физического смысла
  /// </summary>
  public enum DataType : byte
  {
    Default = 0,
    type_int8 = 1,
    type_uint8 = 2,
    type_int16 = 3,
    type_int32 = 4,
    type_int64 = 5,
    type_float = 6,
    type_double = 7,
  }

  /// <summary>
  /// Скорее всего, это код перечислений, используемых в базе данных электрооборудования
  /// из-за этого нумерация не начинается с 1
  /// Чтобы использовать эту нумерацию, код должен сдвигать значения данного перечисления вправо на единицу
  /// Вообще списки перечислений никак не регламентируются в структуре dat fileов, так что
  /// использование одного и того же enum значения в разных местах может не совпадать
  /// в плане физического смысла
  /// </summary>
  public enum PDType : byte
  {
    normal = 0,
    corona = 1,
    floating = 2,
    surface = 3,
    inter = 4,
    particle = 5,
    noise = 6,
    unknown = 7,
  }

  /// <summary>
  /// Same block layout as the NorreLix enum, with TimeDomain codes added. RF_TimeDomain at 0x19
  /// lies inside the HF block.
  /// </summary>
  public enum PatternType : int
  {
    Multi = 0,

    HF_Multi = 0x10,
    HF_PRPD = 0x11,
    HF_PRPS = 0x12,
    HF_Waveform = 0x13,
    HF_TimeDomain = 0x14,

    RF_TimeDomain = 0x19,

    UHF_Multi = 0x20,
    UHF_PRPD = 0x21,
    UHF_PRPS = 0x22,
    UHF_Peak = 0x23,
    UHF_TimeDomain = 0x24,

    AC_Multi = 0x30,
    AC_Feature = 0x31,
    AC_Phase = 0x32,
    AC_Pulse = 0x33,
    AC_Waveform = 0x34,
    AC_PRPD = 0x35,
    AC_PRPS = 0x36,

    TEV_Multi = 0x40,
    TEV_Amp = 0x41,
    TEV_PRPD = 0x42,
    TEV_PRPS = 0x43,

    USER_DATA = 0x90,
  }

  public enum SignalSource : int
  {
    equipment = 0x01,
    noise = 0x02,
  }

  #endregion

  #region Structures

  #region File Header

  /// <summary>
  /// 36-byte trailer: reserved 32, then CRC 4.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct DatFileEnd
  {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] reserved;
    public Int32 CRC;
  }

  #endregion

  #region Patterns

  #region VoltageWithHVon

  /// <summary>
  /// AC feature header, 512 bytes: 346 through maxLimit, sensorType 1, n 4, frequency 4,
  /// probabilities 8, four 4-byte signal values 16, bandwidth 1, frequencies 8, noise 54 and
  /// reserved 70.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct ACFeaturePattern
  {
    public byte patternType;
    public Int32 dataLength;
    public Int64 fileGenerationTime; // начальная дата/время формирования dat-файла
    public byte signalSource; // {0x01:测试设备; 0x02:噪声}
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] HVEquipmentName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] HVEquipmentCode; // first 13 bytes are reference
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] testPositionName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] testPositionCode; // first 13 bytes are reference
    public Int16 channel; // channel number
    [MarshalAs(UnmanagedType.U1)]
    public byte dataType;
    public byte amplitudeUnit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] minLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxLimit;
    /// <summary>
    /// Unlike the HF and UHF headers, bandwidth comes after the signal values here, so offsets
    /// differ between pattern kinds.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public byte sensorType; // тип традчика: {0x00:无效值; 0x01:TEV; 0x02:HFCT; 0x03:穿心式超声传感器; 0x04:接触式超声传感器; 0x05:地电波}
    public Int32 n;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] frequency; // frequency (maximum frequency)
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] signalPeak;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] signalRMS;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] signalF1;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] signalF2;
    [MarshalAs(UnmanagedType.U1)]
    public byte bandwidth; // test bandwidth
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] lowerFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] higherFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
    public byte[] linkedNoiseData;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 70)]
    public byte[] reserved;
  }

  /// <summary>
  /// 512 bytes: 346, sensorType 1, intervalUnit 1, n 4, probabilities 8 and reserved 152. There is
  /// no noise-link block, which is why reserved is larger.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct ACFlyPattern
  {
    public byte patternType;
    public Int32 dataLength;
    public Int64 fileGenerationTime;
    public byte signalSource;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] HVEquipmentName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] HVEquipmentCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] testPositionName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] testPositionCode;
    public Int16 channel;
    [MarshalAs(UnmanagedType.U1)]
    public byte dataType;
    public byte amplitudeUnit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] minLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxLimit;
    [MarshalAs(UnmanagedType.U1)]
    public byte sensorType;
    public byte intervalUnit;
    public Int32 n;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;

    /// <summary>
    /// 360 + 152 = 512.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 152)]
    public byte[] reserved;
  }

  /// <summary>
  /// 512 bytes: 346, sensorType 1, n 4, probabilities 8 and reserved 153. It is one byte short of
  /// ACFlyPattern because there is no intervalUnit.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct ACPhasePattern
  {
    public byte patternType;
    public Int32 dataLength;
    public Int64 fileGenerationTime;
    [MarshalAs(UnmanagedType.U1)]
    public byte signalSource;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] HVEquipmentName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] HVEquipmentCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] testPositionName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] testPositionCode;
    public Int16 channel;
    [MarshalAs(UnmanagedType.U1)]
    public byte dataType;
    [MarshalAs(UnmanagedType.U1)]
    public byte amplitudeUnit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] minLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxLimit;
    [MarshalAs(UnmanagedType.U1)]
    public byte sensorType;
    public Int32 n;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;

    /// <summary>
    /// 359 + 153 = 512.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 153)]
    public byte[] reserved;
  }

  /// <summary>
  /// 512 bytes: 346, sensorType 1, n 4, sampleRate 8, probabilities 8 and reserved 145.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct ACWaveform
  {
    public byte patternType;
    public Int32 dataLength;
    public Int64 fileGenerationTime;
    public byte signalSource;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] HVEquipmentName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] HVEquipmentCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] testPositionName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] testPositionCode;
    public Int16 channel;
    public byte dataType;
    public byte amplitudeUnit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] minLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxLimit;
    [MarshalAs(UnmanagedType.U1)]
    public byte sensorType;
    public Int32 n;
    public Int64 sampleRate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;

    /// <summary>
    /// 367 + 145 = 512.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 145)]
    public byte[] reserved;
  }

  #endregion

  #endregion

  #endregion
}
