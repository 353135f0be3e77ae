using System;
using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
  public sealed class DiagnosticResult : IExpertState, IDeviceIdentifier, ICommonState
  {
    /// <summary>
    /// Defaults to local creation time, not UTC.
    /// </summary>
    private DateTime _time = DateTime.Now;
    /// <summary>
    /// MinValue marks a state not yet assigned.
    /// </summary>
    private Int32 _state = Int32.MinValue;

    #region IExpertState Members

    public Int32 RuleTypeKey { get; set; }

    #endregion IExpertState Members

    #region IDeviceIdentifier Members

    public long DeviceUniqueNumber { get; set; }

    #endregion IDeviceIdentifier Members

    #region ICommonState Members

    /// <summary>
    /// Время формирования объекта IStateData
    /// </summary>
    public DateTime Time
    {
      get { return this._time; }
      set { this._time = value; }
    }

    public Int32 State
    {
      get { return this._state; }
      set { this._state = value; }
    }

    /// <summary>
    /// Номер канала к которому отнсится состояние 
    /// Если 0 - то состояние не отиносится ни к одному из каналов
    /// </summary>
    public Int32? Channel { get; set; }

    /// <summary>
    /// id объекта. Может быть задан любой целочисленный идентификатор.
    /// Предусматривается передача этого идентификатора с шины, что позволяет отправлять 
    /// результаты диагностики, относяциеся к объектам, сгруппированным на клиенете.
    /// </summary>
    public long ObjectId { get; set; }

    #endregion ICommonState Members
  }
}
