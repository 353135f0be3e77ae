namespace RENVITOR.Data
{
    /// <summary>
    /// 变量Key常量
    /// </summary>
    public class RENVITORConst
    {
        /// <summary>
        /// 注册变量Key常量类。例如：采用频率
        /// </summary>
        public class ParamKeys
        {
            #region processing test
            /// <summary>
            /// 采样率
            /// </summary>
            public const string SamplingRate = "s-r";
            /// <summary>
            /// 波形
            /// </summary>
            public const string Waveform = "w-f";
            /// <summary>
            /// 加速度有效值
            /// </summary>
            public const string AccelerationRms = "a-rms";
            /// <summary>
            /// 速度有效值
            /// </summary>
            public const string VelocityRms = "v-rms";
            /// <summary>
            /// 位移有效值
            /// </summary>
            public const string DeviationRms = "d-rms";
            /// <summary>
            /// 电流互感器变比
            /// </summary>
            public const string TransParameter = "t-p";
            /// <summary>
            /// 最大速度
            /// </summary>
            public const string MaxVelocity = "m-v";
            /// <summary>
            /// 最大位移
            /// </summary>
            public const string MaxDeviation = "m-d";
            /// <summary>
            /// 速度时域
            /// </summary>
            public const string VelocitySeries = "v-s";
            /// <summary>
            /// 位移时域
            /// </summary>
            public const string DeviationSeries = "d-s";
            #endregion

            #region common data

            /// <summary>
            /// 数据块点数
            /// </summary>
            public const string PointCount = "p-c";

            #endregion

            #region energy motor

            /// <summary>
            /// 储能电机电流通道
            /// </summary>
            public const int CBEnergyMotorChannelNum = 0;

            /// <summary>
            /// 母线电流A通道
            /// </summary>
            public const int CBBusCurrentChannelNumA = 10;

            /// <summary>
            /// 母线电流B通道
            /// </summary>
            public const int CBBusCurrentChannelNumB = 11;

            /// <summary>
            /// 母线电流C通道
            /// </summary>
            public const int CBBusCurrentChannelNumC = 12;

            /// <summary>
            /// 分/合闸线圈通道
            /// </summary>
            public const int CBOpeningCoilChannelNum = 20;

            /// <summary>
            /// 分/合闸线圈通道
            /// </summary>
            public const int CBClosingCoilChannelNum = 30;

            /// <summary>
            /// 温湿度通道
            /// </summary>
            public const int CBEnvironmentChannelNum = 40;

            /// <summary>
            /// 开关信号通道
            /// </summary>
            public const int CBStateChannelNum = 100;

            /// <summary>
            /// 分闸线圈次数句柄
            /// </summary>
            public const int CBCountOfOpeningOperation = 0;

            /// <summary>
            /// 合闸线圈次数句柄
            /// </summary>
            public const int CBCountOfClosingOperation = 0;

            /// <summary>
            /// 储能电机动作次数句柄
            /// </summary>
            public const int CBCountOfEnergyMotorWork = 0;

            /// <summary>
            /// 储能电机触发电流阈值
            /// </summary>
            public const float CBEnergyMotorCurrentThreshold = 1.0f;

            /// <summary>
            /// 分闸T1-T2标准时间ms
            /// </summary>
            public const float CBOpeningStandardT1_T2 = 5.0f;

            /// <summary>
            /// 合闸T1-T2标准时间ms
            /// </summary>
            public const float CBClosingStandardT1_T2 = 5.0f;

            /// <summary>
            /// 分闸T2-T5标准时间ms
            /// </summary>
            public const float CBOpeningStandardT2_T5 = 40.0f;

            /// <summary>
            /// 合闸T2-T5标准时间ms
            /// </summary>
            public const float CBClosingStandardT2_T5 = 50.0f;

            /// <summary>
            /// 分闸电流峰值标准值A
            /// </summary>
            public const float CBOpeningCiolStandardCurrentPeak = 2.5f;

            /// <summary>
            /// 合闸电流峰值标准便A
            /// </summary>
            public const float CBClosingCiolStandardCurrentPeak = 2.5f;

            /// <summary>
            /// 阈值电流触发时间
            /// </summary>
            public const string CBEnergyMotorCurrentTrigger = "cb-em-ct";

            /// <summary>
            /// 储能电机工作次数
            /// </summary>
            public const string CBEnergyMotorWorkCount = "cb-em-wc";

            /// <summary>
            /// 储能电机峰值电流值
            /// </summary>
            public const string CBEnergyMotorCurrentPeak = "cb-em-cp";

            /// <summary>
            /// 储能电机平均电压
            /// </summary>
            public const string CBEnergyMotorAverageVoltage = "cb-em-av";

            /// <summary>
            /// 单次储能时间
            /// </summary>
            public const string CBEnergyMotorSingleEnergyStorageTime = "cb-em-sest";

            /// <summary>
            /// 参考波形（储能）
            /// </summary>
            public const string CBEnergyMotorCurrentReferenceWaveforms = "cb-em-crw";

            #endregion

            #region bus status

            /// <summary>
            /// 母线电流有效值
            /// </summary>
            public const string CBBusRMS = "cb-b-rms";

            /// <summary>
            /// 母线电流频率
            /// </summary>
            public const string CBBusFreqency = "cb-b-f";

            /// <summary>
            /// 新出现电流时间
            /// </summary>
            public const string CBBusCurrentAppearTime = "cb-cat";

            /// <summary>
            /// 电流消失时间
            /// </summary>
            public const string CBBusCurrentDisappearTime = "cb-cdt";

            /// <summary>
            /// 分闸电流参考波形
            /// </summary>
            public const string CBBusOpeningCurrentReferenceWaveforms = "cb-bo-crw";

            /// <summary>
            /// 合闸电流参考波形
            /// </summary>
            public const string CBBusClosingCurrentReferenceWaveforms = "cb-bc-crw";

            /// <summary>
            /// 分闸电流参考波形 A 相
            /// </summary>
            public const string CBBusOpeningCurrentReferenceWaveformsA = "cb-bo-crw-a";
            /// <summary>
            /// 分闸电流参考波形 B 相
            /// </summary>
            public const string CBBusOpeningCurrentReferenceWaveformsB = "cb-bo-crw-b";
            /// <summary>
            /// 分闸电流参考波形 C 相
            /// </summary>
            public const string CBBusOpeningCurrentReferenceWaveformsC = "cb-bo-crw-c";

            /// <summary>
            /// 合闸电流参考波形 A 相
            /// </summary>
            public const string CBBusClosingCurrentReferenceWaveformsA = "cb-bc-crw-a";
            /// <summary>
            /// 合闸电流参考波形 B 相
            /// </summary>
            public const string CBBusClosingCurrentReferenceWaveformsB = "cb-bc-crw-b";
            /// <summary>
            /// 合闸电流参考波形 C 相
            /// </summary>
            public const string CBBusClosingCurrentReferenceWaveformsC = "cb-bc-crw-c";

            #endregion

            #region opening coil

            /// <summary>
            /// 分闸T1-T2标准时间值
            /// </summary>
            public const string CBOpeningCoilStandardT1_T2 = "cb-oc-s-t1t2";

            /// <summary>
            /// 分闸T2-T5标准时间值
            /// </summary>
            public const string CBOpeningCoilStandardT2_T5 = "cb-oc-s-t2t5";

            /// <summary>
            /// 分闸电流峰值标准值
            /// </summary>
            public const string CBOpeningCoilStandardCurrentPeak = "cb-oc-s-cp";

            /// <summary>
            /// 分闸线圈动作次数
            /// </summary>
            public const string CBOpeningCoilCount = "cb-oc-c";

            /// <summary>
            /// 分闸线圈动作时间
            /// </summary>
            public const string CBOpeningCoilTime = "cb-oc-t";

            /// <summary>
            /// 分闸线圈电流峰值
            /// </summary>
            public const string CBOpeningCoilCurrentPeak = "cb-oc-cp";

            /// <summary>
            /// 分闸线圈最后电流值
            /// </summary>
            public const string CBOpeningCoilLastCurrent = "cb-oc-lc";

            /// <summary>
            /// 分闸线圈t0
            /// </summary>
            public const string CBOpeningCoilT0 = "cb-oc-t0";

            /// <summary>
            /// 分闸线圈t1
            /// </summary>
            public const string CBOpeningCoilT1 = "cb-oc-t1";

            /// <summary>
            /// 分闸线圈t2
            /// </summary>
            public const string CBOpeningCoilT2 = "cb-oc-t2";

            /// <summary>
            /// 分闸线圈t3
            /// </summary>
            public const string CBOpeningCoilT3 = "cb-oc-t3";

            /// <summary>
            /// 分闸线圈t4
            /// </summary>
            public const string CBOpeningCoilT4 = "cb-oc-t4";

            /// <summary>
            /// 分闸线圈t5
            /// </summary>
            public const string CBOpeningCoilT5 = "cb-oc-t5";

            /// <summary>
            /// 分闸线圈t0用户自定义
            /// </summary>
            public const string CBOpeningCoilT0User = "cb-oc-t0u";

            /// <summary>
            /// 分闸线圈t1用户自定义
            /// </summary>
            public const string CBOpeningCoilT1User = "cb-oc-t1u";

            /// <summary>
            /// 分闸线圈t2用户自定义
            /// </summary>
            public const string CBOpeningCoilT2User = "cb-oc-t2u";

            /// <summary>
            /// 分闸线圈t3用户自定义
            /// </summary>
            public const string CBOpeningCoilT3User = "cb-oc-t3u";

            /// <summary>
            /// 分闸线圈t4用户自定义
            /// </summary>
            public const string CBOpeningCoilT4User = "cb-oc-t4u";

            /// <summary>
            /// 分闸线圈t5用户自定义
            /// </summary>
            public const string CBOpeningCoilT5User = "cb-oc-t5u";

            /// <summary>
            /// 分闸线圈参考电流波形
            /// </summary>
            public const string CBOpeningCoilReferenceWaveforms = "cb-oc-crw";

            #endregion

            #region closing coil

            /// <summary>
            /// 合闸T1-T2标准时间值
            /// </summary>
            public const string CBClosingCoilStandardT1_T2 = "cb-cc-s-t1t2";

            /// <summary>
            /// 合闸T2-T5标准时间值
            /// </summary>
            public const string CBClosingCoilStandardT2_T5 = "cb-cc-s-t2t5";

            /// <summary>
            /// 合闸电流峰值标准值
            /// </summary>
            public const string CBClosingCoilStandardCurrentPeak = "cb-cc-s-cp";

            /// <summary>
            /// 合闸线圈动作次数
            /// </summary>
            public const string CBClosingCoilCount = "cb-cc-c";

            /// <summary>
            /// 合闸线圈动作时间
            /// </summary>
            public const string CBClosingCoilTime = "cb-cc-t";

            /// <summary>
            /// 合闸线圈电流峰值
            /// </summary>
            public const string CBClosingCoilCurrentPeak = "cb-cc-cp";

            /// <summary>
            /// 合闸线圈最后电流值
            /// </summary>
            public const string CBClosingCoilLastCurrent = "cb-cc-lc";

            /// <summary>
            /// 合闸线圈t0
            /// </summary>
            public const string CBClosingCoilT0 = "cb-cc-t0";

            /// <summary>
            /// 合闸线圈t1
            /// </summary>
            public const string CBClosingCoilT1 = "cb-cc-t1";

            /// <summary>
            /// 合闸线圈t2
            /// </summary>
            public const string CBClosingCoilT2 = "cb-cc-t2";

            /// <summary>
            /// 合闸线圈t3
            /// </summary>
            public const string CBClosingCoilT3 = "cb-cc-t3";

            /// <summary>
            /// 合闸线圈t4
            /// </summary>
            public const string CBClosingCoilT4 = "cb-cc-t4";

            /// <summary>
            /// 合闸线圈t5
            /// </summary>
            public const string CBClosingCoilT5 = "cb-cc-t5";

            /// <summary>
            /// 合闸线圈t0用户自定义
            /// </summary>
            public const string CBClosingCoilT0User = "cb-cc-t0u";

            /// <summary>
            /// 合闸线圈t1用户自定义
            /// </summary>
            public const string CBClosingCoilT1User = "cb-cc-t1u";

            /// <summary>
            /// 合闸线圈t2用户自定义
            /// </summary>
            public const string CBClosingCoilT2User = "cb-cc-t2u";

            /// <summary>
            /// 合闸线圈t3用户自定义
            /// </summary>
            public const string CBClosingCoilT3User = "cb-cc-t3u";

            /// <summary>
            /// 合闸线圈t4用户自定义
            /// </summary>
            public const string CBClosingCoilT4User = "cb-cc-t4u";

            /// <summary>
            /// 合闸线圈t5用户自定义
            /// </summary>
            public const string CBClosingCoilT5User = "cb-cc-t5u";

            /// <summary>
            /// 合闸线圈参考电流波形
            /// </summary>
            public const string CBClosingCoilReferenceWaveforms = "cb-cc-crw";
            #endregion

            #region environment and alarm

            /// <summary>
            /// 温度
            /// </summary>
            public const string CBTemperature = "cb-t";

            /// <summary>
            /// 湿度
            /// </summary>
            public const string CBHumidity = "cb-h";

            /// <summary>
            /// 机械行为异常告警
            /// </summary>
            public const string CBMechanicalBehaviorAlarm = "cb-mc-a";

            /// <summary>
            /// 拒动异常告警
            /// </summary>
            public const string CBSwitchActionTimeoutAlarm = "cb-sat-a";

            /// <summary>
            /// 合分闸线圈电流异常
            /// </summary>
            public const string CBCoilAbnormalAlarm = "cb-ca-a";

            /// <summary>
            /// 通讯异常告警
            /// </summary>
            public const string CBAbnormalComunicationAlarm = "cb-ac-a";
            /// <summary>
            /// 高压开关位置句柄
            /// </summary>
            public const string CBSwitchPosition = "cb-sp";
            #endregion
        }

        /// <summary>
        /// 设备配置
        /// </summary>
        public class DeviceSettings
        {
            /// <summary>
            /// 设备IP地址
            /// </summary>
            public const string IP = "ip";
            /// <summary>
            /// 设备端口
            /// </summary>
            public const string Port = "port";
            /// <summary>
            /// 设备采集频率
            /// </summary>
            public const string ClockRate = "ClockRate";
            /// <summary>
            /// 分块长度
            /// </summary>
            public const string SectionLength = "SectionLength";
            /// <summary>
            /// 波形通道数量
            /// </summary>
            public const string ChannelCount = "ChannelCount";
            /// <summary>
            /// 波形长度
            /// </summary>
            public const string WaveformLength = "WaveformLength";
            /// <summary>
            /// 变比系数
            /// </summary>
            public const string TransParameter = "TransParameter";
            /// <summary>
            /// 传输波形的类型
            /// </summary>
            public const string CBTransportType = "cb-transport-type";
        }
    }
}
