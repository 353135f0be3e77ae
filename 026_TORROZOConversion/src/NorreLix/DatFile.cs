/*
 * Describes the fixed binary blocks of a dat file as packed sequential structures: a trailer
 * holding a CRC, one header per pattern kind, and the code enums those headers carry. Pack = 1
 * removes all padding, so each field follows the previous one directly and every ByValArray is
 * inlined at its declared length. This lets a block be marshalled to or from raw bytes. The five
 * pattern headers open with the same 338 bytes (type, data length, time, source, equipment and
 * position names and codes, channel, data type, unit), and each ends in a reserved array that
 * brings the block to exactly 512 bytes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using JalvaRel.Data;


namespace TORROZO.Conversion.NorreLix
{
  #region Structures

  #region File Header

  /// <summary>
  /// Trailer block of 36 bytes: 32 reserved bytes followed by a 4-byte CRC.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct DatFileEnd
  {
    /// <summary>
    /// The marshaller expects this array to hold exactly 32 elements, because that many bytes are
    /// reserved inline for it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] reserved;
    public Int32 CRC;
  }

  #endregion

  #region Patterns

  #region TEV

  #region TEV_Amp

  /// <summary>
  /// The TEV amplitude header is 512 bytes: 338 common bytes, then 16 for the four 4-byte values, 4
  /// for n and 54 for noise data, which gives 412. The 100 reserved bytes make up the rest.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct TEVAmplitude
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
    /// <summary>
    /// These limits and amplitudes are kept as raw 4-byte arrays rather than floats, so the
    /// consumer has to decide how to read them as numbers.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] minLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxLimit;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] amplitude;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] maxAmplitude;
    public Int32 n;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
    public byte[] linkedNoiseData;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
    public byte[] reserved;
  }

  #endregion

  #endregion

  #region UHF

  #region UHFPeak

  /// <summary>
  /// Unlike the TEV, HF and PRPD headers, this one declares its limits and frequencies as float.
  /// Each float still takes 4 bytes in the same positions.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct UHFPeakPattern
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
    public float minLimit;
    public float maxLimit;
    public byte bandwidth;
    public float lowerFrequency;
    public float higherFrequency;
    public Int32 m;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
    public byte[] linkedNoiseData;

    /// <summary>
    /// 338 + 8 (limits) + 1 (bandwidth) + 8 (frequencies) + 4 (m) + 8 + 54 = 421 bytes, and 91
    /// reserved bytes make 512.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 91)]
    public byte[] reserved;
  }

  #endregion

  #endregion

  #region HF

  #region HFWaveform

  /// <summary>
  /// The HF waveform header adds n, m and an 8-byte sampleRate after the frequency band.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct HFWaveform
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
    public byte bandwidth;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] lowerFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] higherFrequency;
    public Int32 n;
    public Int32 m;
    public Int64 sampleRate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
    public byte[] linkedNoiseData;

    /// <summary>
    /// 338 + 17 (limits, bandwidth, band) + 4 + 4 + 8 (n, m, sampleRate) + 8 + 54 = 433 bytes, so
    /// 79 reserved bytes make 512.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 79)]
    public byte[] reserved;
  }

  #endregion

  #region HFPRPD

  /// <summary>
  /// One header layout serves both phase-resolved pattern kinds. The pattern kind is told apart
  /// only by the patternType byte.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct PRPD_PRPS
  {
    public byte patternType;
    public Int32 dataLength;
    public Int64 patternGenerationTime;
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
    public byte bandwidth;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] lowerFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] higherFrequency;
    /// <summary>
    /// Three 4-byte counts take 12 bytes here. With 83 reserved bytes at the end, the total comes
    /// to 338 + 17 + 12 + 8 + 54 + 83 = 512.
    /// </summary>
    public Int32 m;
    public Int32 n;
    public Int32 p;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
    public byte[] linkedNoiseData;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 83)]
    public byte[] reserved;
  }

  #endregion

  #endregion

  #region User_Data

  /// <summary>
  /// The user-data header reuses the common prefix and the frequency band, then describes a payload
  /// instead of m/n/p counts.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct USER_DATA
  {
    public byte patternType;
    public Int32 dataLength;
    public Int64 patternGenerationTime;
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
    public byte bandwidth;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] lowerFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] higherFrequency;
    public int PayloadSize;
    /// <summary>
    /// USER_DATA_Type is backed by int, so this field takes 4 bytes. PayloadSize and this field
    /// together fill the 8 bytes before PDTypeProbability: 355 + 8 = 363.
    /// </summary>
    public USER_DATA_Type UserDataType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
    public byte[] linkedNoiseData;

    /// <summary>
    /// 363 + 8 + 54 = 425 bytes, and 87 reserved bytes make 512.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 87)]
    public byte[] reserved;
  }
  #endregion

  #endregion

  #region Pattern Headers

  /// <summary>
  /// Unlike the pattern headers, this struct has no reserved tail. Its size also depends on the
  /// AmplitudeUnits type, which is declared in JalvaRel.Data.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct NorreLixDatFileHeaderHFUHF
  {
    public float StandardVersion;
    /// <summary>
    /// PatternTypeCode is byte-backed, so this field occupies a single byte between two 4-byte
    /// fields; Pack = 1 inserts no padding around it.
    /// </summary>
    public PatternTypeCode PatternTypeCode;
    public int PhaseWindowsNumberM;
    public Int32 QuantizationAmplitudeN;
    public AmplitudeUnits AmplitudeUnits;
    public float LowerLimitOfPDAmplitude;
    public float UpperLimitOfPDAmplitude;
    public Int32 PowerCycleNumberP;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] PDTypeProbability;
  }

  #endregion

  #endregion

  #region Enums

  /// <summary>
  /// Codes stored in the dataType byte of the headers. Values 1 to 7 cover 8-bit to 64-bit
  /// integers, float and double.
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
  /// Each member is defined from a PDType value, so casting between the two enums keeps the number.
  /// For example, internalpd and inter are both 4, and repetitive and unknown are both 7.
  /// </summary>
  public enum PDTypeNorreLix : byte
  {
    OK = PDType.normal,
    corona = PDType.corona,
    floating = PDType.floating,
    surface = PDType.surface,
    internalpd = PDType.inter,
    particle = PDType.particle,
    externalNoise = PDType.noise,
    repetitive = PDType.unknown,
  }

  /// <summary>
  /// The high nibble groups the codes by kind: 0x10 for HF, 0x20 for UHF, 0x30 for AC, 0x40 for TEV
  /// and 0x90 for user data. For example, 33 = 0x21 is UHF_PRPD. The largest value, 144, still fits
  /// the byte-sized patternType field of the headers.
  /// </summary>
  public enum PatternType : int
  {
    Multi = 0,
    HF_Multi = 16,
    HF_PRPD = 17,
    HF_PRPS = 18,
    HF_Waveform = 19,

    UHF_Multi = 32,
    UHF_PRPD = 33,
    UHF_PRPS = 34,
    UHF_Peak = 35,

    AC_Multi = 48,
    AC_Feature = 49,
    AC_Phase = 50,
    AC_Pulse = 51,
    AC_Waveform = 52,
    AC_PRPD = 53,
    AC_PRPS = 54,

    TEV_Multi = 64,
    TEV_Amp = 65,
    TEV_PRPD = 66,
    TEV_PRPS = 67,

    USER_DATA = 144,
  }

  public enum PatternTypeCode : byte
  {
    PRPD = 0,
    PRPS = 1,
  }

  /// <summary>
  /// Backed by int, but the headers store signalSource as a single byte, so a cast is needed
  /// between the two.
  /// </summary>
  public enum SignalSource : int
  {
    equipment = 1,
    noise = 2,
  }

  public enum SpectrumTypeCode : byte
  {
    Feature = 0,
    Phase = 1,
    Pulse = 2,
  }

  public enum USER_DATA_Type : int
  {
    /// <summary>
    /// 0x100 = 256 does not fit in a byte, which is why USER_DATA_Type stays int-backed.
    /// </summary>
    CompressedSuncWaveform = 0x100,
  }

  public enum Weather : byte
  {
    /// <summary>
    /// Default uses 255 rather than 0, so an unset value is kept apart from the codes 1 to 7.
    /// </summary>
    Default = byte.MaxValue,
    Sunny = 1,
    Overcast = 2,
    Rainy = 3,
    Snowy = 4,
    Fogy = 5,
    Thunder = 6,
    Cloudy = 7,
  }

  #endregion
}
