using System;
using System.IO.Compression;

using System.Runtime.InteropServices;

using Newtonsoft.Json;

using JalvaRel.Data;

namespace TORROZO.Conversion.NorreLixTransform
{
  #region Structures

  #region Pattern Headers

  #region Multi

  #region HFWaveform

  /// <summary>
  /// структурх Pattern Header -- HFWaveform
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct HFWaveform
  {
    // общий заголовок файлов
    public byte patternType;
    /// <summary>
    /// Written in the header, so it must agree with the actual payload that follows the 512 header
    /// bytes.
    /// </summary>
    public Int32 dataLength; // общий объем данных (byte) для этого диаграммного файла
    public Int64 fileGenerationTime; // начальная дата/время формирования dat-файла
    public byte signalSource; // {0x01:测试设备; 0x02:噪声}
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] HVEquipmentName; // test equipment nameplate
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] HVEquipmentCode; // first 13 bytes are reference
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] testPositionName; // test area
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] testPositionCode; // first 13 bytes are reference
    public Int16 channel; // channel number
    public byte dataType; // data type for elements in data array
    public byte amplitudeUnit;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] minLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxLimit;
    /// <summary>
    /// The U1 attribute keeps this field at one byte. Together with Pack = 1, the following arrays
    /// start unaligned.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public byte bandwidth; // test bandwidth
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] lowerFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] higherFrequency;
    /// <summary>
    /// The order here is n then m, the reverse of PRPD_PRPS. Offsets depend on this order.
    /// </summary>
    public Int32 n;
    public Int32 m;
    public Int64 sampleRate;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
    //GB/T 7354-2018
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
    public byte[] linkedNoiseData;

    /// <summary>
    /// Brings the size to 512: 433 + 79.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 79)]
    public byte[] reserved;
  }

  #endregion

  #region HFPRPD

  /// <summary>
  /// структурх Pattern Header -- PRPDHF
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct PRPD_PRPS
  {
    // общий заголовок файлов
    public byte patternType; // 08/11/06 шаблонный код для PRPD режима
    public Int32 dataLength; // общий объем данных (byte) для этого диаграммного файла
    public Int64 patternGenerationTime; // начальная дата/время формирования dat-файла
    public byte signalSource; // {0x01:测试设备; 0x02:噪声}
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] HVEquipmentName; // test equipment nameplate
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] HVEquipmentCode; // first 13 bytes are reference
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] testPositionName; // test area
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] testPositionCode; // first 13 bytes are reference
    public Int16 channel; // channel number
    public byte dataType; // data type for elements in data array
    public byte amplitudeUnit;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] minLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxLimit;
    public byte bandwidth; // test bandwidth
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] lowerFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] higherFrequency;
    /// <summary>
    /// m, n and p are each 4 bytes, giving 12 in total at a fixed offset after higherFrequency.
    /// </summary>
    public Int32 m; // PRPD的行数
    public Int32 n; // PRPD的列数
    public Int32 p; // 工频周期数
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
    /// <summary>
    /// These four floats (16 bytes) replace the 54-byte noise block of the NorreLix variant, so
    /// the sizes differ from that struct despite the shared name.
    /// </summary>
    public float PDPhase;
    public float PulseCount;
    public float PDPeak;
    public float PDAvg;

    /// <summary>
    /// 391 + 121 = 512.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 121)]
    public byte[] reserved;
  }

  #endregion

  #endregion

  #endregion

  #endregion
}
