namespace TORROZO.Conversion.Nortaza
{
    /// <summary>
    /// 档案类型
    /// </summary>
    public enum ArchiveType
    {
        /// <summary>
        /// 线路
        /// </summary>
        LineArchive,
        /// <summary>
        /// 开关室
        /// </summary>
        SwitchRoomArchive
    }
    /// <summary>
    /// 设备类别
    /// </summary>
    public enum AssetType
    {
        /// <summary>
        /// 杆塔
        /// </summary>
        Ganta,
        /// <summary>
        /// 开关站
        /// </summary>
        SwitchStation,
        /// <summary>
        /// 环网柜
        /// </summary>
        Huanwangzhan,
        /// <summary>
        /// 箱变
        /// </summary>
        Xiangbianneigongbian,
        /// <summary>
        /// 杆上变压器
        /// </summary>
        Ganshangbianyaqi,
        /// <summary>
        /// 配电站
        /// </summary>
        Peidianzhanrongqi
    }

    /// <summary>
    /// /检测位置部位
    /// </summary>
    public enum TestpointPart
    {
        /// <summary>
        /// 未知
        /// </summary>
        DEFAULT = 0,
        /// <summary>
        /// 前
        /// </summary>
        FRONT = 1,
        /// <summary>
        /// 后
        /// </summary>
        BACK = 2,
        /// <summary>
        /// 上
        /// </summary>
        UP = 3,
        /// <summary>
        /// 下
        /// </summary>
        DOWN = 4,
        /// <summary>
        /// 左
        /// </summary>
        LEFT = 5,
        /// <summary>
        /// 右
        /// </summary>
        RIGHT = 6
    }

    /// <summary>
    /// /检测位置类型
    /// </summary>
    public enum TestpointType
    {
        /// <summary>
        /// 未知
        /// </summary>
        DEFAULT = 0,
        /// <summary>
        /// 红外
        /// </summary>
        INFRARED = 1,
        /// <summary>
        /// 声电
        /// </summary>
        AE = 2,
        /// <summary>
        /// TEV
        /// </summary>
        TEV = 3,
        /// <summary>
        /// 特高频
        /// </summary>
        UHF = 4,
        /// <summary>
        /// 高频
        /// </summary>
        HF = 5
    }

    /// <summary>
    /// 专变任务类型
    /// </summary>
    public enum ArchiveTaskType
    {
        /// <summary>
        /// 杆塔
        /// </summary>
        Ganta,
        /// <summary>
        /// 相应目录类型为开关室或环网柜
        /// </summary>
        Switch
    }

    /// <summary>
    /// 专变诊断结果
    /// </summary>
    public enum DiagnosisResultNortaza
    {
        /// <summary>
        /// 正常
        /// </summary>
        NORMAL = 0,
        /// <summary>
        /// 一般
        /// </summary>
        WARNING = 1,
        /// <summary>
        /// 严重
        /// </summary>
        SERIOURS = 2,
        /// <summary>
        /// 紧急
        /// </summary>
        EMERGENT = 3
    }
}
