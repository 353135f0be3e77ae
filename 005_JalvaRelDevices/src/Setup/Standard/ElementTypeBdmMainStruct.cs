namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// Kind of a BDMMain scheme cell: a line piece, a breaker or a cooling element (motor, pump, fan).
    /// </summary>
    public enum ElementTypeBdmMainStruct : byte
    {
        None,
        Empty,
        LeftRight,
        TopBottom,
        LeftTop,
        TopRight,
        LeftBottom,
        RightBottom,
        LeftTopRight,
        LeftTopBottom,
        LeftRightBottom,
        TopRightBottom,
        BreakerTopBottom,
        BreakerLeftRight,
        Cimo,
        WindHv,
        UnitMotor,
        UnitMotor2,
        UnitMotor3,
        UnitMotor4,
        UnitMotor5,
        UnitMotor6,
        UnitMotorReverse,
        PumpReserveAlt,
        PumpAlt,
        WindIntake,
    }
}
