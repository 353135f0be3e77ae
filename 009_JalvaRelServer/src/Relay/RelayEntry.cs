/*
 * RelayEntry works out whether a relay should be True or False from a measured value or a state
 * value, using a Min/Max window, a confirmation mode and an optional Interval timer.
 * UniDAQPISOP16R16RelayDriver drives the low eight digital outputs of the first board through
 * UniDAQ calls. Callers set the entry's SetTime, ResetTime and ConfirmTime stamps, and
 * GetDesiredState compares them with each other and with DateTime.Now. The driver keeps one output
 * bit image, _bits, under a lock: Open must run first, Write changes one bit and sends the whole
 * low byte, Read refreshes the image from readback, and the Relay overloads use the relay key as
 * the bit index.
 */
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.Relay
{
    /// <summary>
    /// Holds one relay's thresholds and timing, and turns an input into the state the relay should
    /// take.
    /// </summary>
    public class RelayEntry
    {
        /// <summary>
        /// DateTime.MinValue means "not set". IsPenging returns false while SetTime or ResetTime
        /// still holds it.
        /// </summary>
        private DateTime _confirmTime = DateTime.MinValue;
        private DateTime _resetTime = DateTime.MinValue;
        private DateTime _setTime = DateTime.MinValue;
        /// <summary>
        /// Set when the Interval timer has forced an inversion. It keeps that inversion in place
        /// and stops IsPenging from firing again.
        /// </summary>
        private bool _isResetByTimer;
        private RelayState _lastState = RelayState.Undefined;

        //Управляет переключениями в зависимости от уставок и их типов

        public bool HasActiveThresholds { get; set; }

        /// <summary>
        /// True only when thresholds are active and the action type is StateInConfirm or
        /// StateInConfirmOnly.
        /// </summary>
        public bool IsConfirmable
        {
            get
            {
                if (!HasActiveThresholds) return false;
                switch(ActionType)
                {
                    case RelayActionType.StateInConfirmOnly:
                    case RelayActionType.StateInConfirm:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public uint Id { get; set; }

        public uint SignalId { get; set; }

        public uint DriverId { get; set; }

        public uint RelayDeviceId { get; set; }

        public uint RelayKey { get; set; }

        public RelayActionType ActionType { get; set; }

        public double Min { get; set; }

        public double Max { get; set; }

        public bool ConditionValue { get; set; }

        public TimeSpan? Interval { get; set; }

        public TimeSpan? Delay { get; set; }

        public double LastValue { get; set; }

        public double LastPrivilixState { get; set; }

        /// <summary>
        /// Inside the window this returns ConditionValue, outside it returns the opposite. With
        /// Min=10, Max=20 and ConditionValue=true: 15 gives true, 20 gives true, 10 gives false.
        /// </summary>
        private bool GetConditionValue(double value)
        {
            return ValueFits(value) ? ConditionValue : !ConditionValue;
        }

        private bool ValueFits(double value)
        {
            // The window is half-open: Min is excluded and Max is included.
            return value > Min && value <= Max;  
        }

        /// <summary>
        /// StateIn tests value, the other known types test state, and any other type leaves desired
        /// Undefined. The confirmation and Interval rules then may override that result.
        /// </summary>
        public RelayState GetDesiredState(double value, double state)
        {
            var desired = RelayState.Undefined;
            switch(ActionType)
            {
                case RelayActionType.StateIn:
                    desired = BoolToState(GetConditionValue(value));
                    break;
                case RelayActionType.StateInPrivilix:
                case RelayActionType.StateInConfirm:
                case RelayActionType.StateInConfirmOnly:
                    desired = BoolToState(GetConditionValue(state));
                    break;
            }
            // Here "current" means the state that matches ConditionValue, not the state of the
            // hardware output.
            var current = BoolToState(ConditionValue);

            if (IsConfirmable)
            {
                switch (ActionType)
                {
                    case RelayActionType.StateInConfirmOnly:
                        // A confirmation newer than SetTime flips the result while the input still
                        // meets the condition. Once the input leaves the condition, ConfirmTime is
                        // cleared so the next entry into the condition needs a new confirmation.
                        if (ConfirmTime > SetTime)
                        {
                            if (current == desired)
                            {
                                desired = Invert(current);
                            }
                            else
                            {
                                ConfirmTime = DateTime.MinValue;
                            }
                        }
                        else
                        {
                            // With no confirmation since SetTime, a relay already in the condition
                            // state stays there, even if the input has left the window.
                            if (LastState == current) return LastState;//Gets last state only if there are no more pending changes
                        }
                        break;
                    default:
                        // StateInConfirm inverts only while the input is in the condition and was
                        // confirmed after SetTime. Leaving the condition clears the confirmation.
                        if (current == desired && ConfirmTime > SetTime)
                        {
                            desired = Invert(current);
                        }
                        else
                        {
                            if (current != desired)
                            {
                                ConfirmTime = DateTime.MinValue;
                            }
                        }
                        break;
                }
            }
            // Example: Interval is 5 s and the input stays in the condition. Six seconds after
            // SetTime, IsPenging turns true, so the relay is inverted and the flag is set. The
            // inversion then holds until the desired state differs from current, and at that point
            // the flag is cleared.
            if(Interval != null)
            {
                if (IsPenging && current == desired)
                {
                    _isResetByTimer = true;
                    return Invert(current);
                }
                else if (_isResetByTimer && current == desired)
                {
                    return Invert(current);
                }
                _isResetByTimer = false;
            }
            return desired;
        }

        /// <summary>
        /// Any value other than True, Undefined included, inverts to True.
        /// </summary>
        static RelayState Invert(RelayState state)
        {
            return state == RelayState.True ? RelayState.False : RelayState.True;
        }

        static RelayState BoolToState(bool value)
        {
            return value ? RelayState.True : RelayState.False;
        }

        public DateTime ConfirmTime
        {
            get => _confirmTime;
            set => _confirmTime = value;
        }

        public DateTime ResetTime
        {
            get => _resetTime;
            set => _resetTime = value;
        }

        public DateTime SetTime
        {
            get => _setTime;
            set => _setTime = value;
        }
        
        /// <summary>
        /// True only when both stamps are set, ResetTime is not after SetTime, an Interval exists,
        /// the last state equals the condition state, and more than Interval has passed since
        /// SetTime without a timer reset.
        /// </summary>
        public bool IsPenging
        {
            get
            {
                if (_setTime == DateTime.MinValue) return false;
                if (_resetTime == DateTime.MinValue) return false;
                if (_resetTime > _setTime) return false;
                if (Interval == null) return false;
                var state = BoolToState(ConditionValue);
                if (LastState != state || LastState == RelayState.Undefined) return false;
                if ((DateTime.Now - _setTime) > Interval && !_isResetByTimer) return true;
                return false;
            }
        }
        public bool IsLastStateIsCondition()
        {
            return _lastState == BoolToState(ConditionValue);     
        }

        public RelayState LastState
        {
            get => _lastState;
            set => _lastState = value;
        }

        /// <summary>
        /// Making ResetTime equal to SetTime passes the "reset not after set" check in IsPenging,
        /// so the Interval timer counts from now.
        /// </summary>
        public void InitDelays()
        {
            _setTime = DateTime.Now;
            _resetTime = _setTime;
            _isResetByTimer = false;
        }

        /// <summary>
        /// Changes the action type for good: a confirm-type entry with no active thresholds falls
        /// back to plain StateIn.
        /// </summary>
        public void Check()
        {
            switch(ActionType)
            {
                case RelayActionType.StateInConfirm:
                case RelayActionType.StateInConfirmOnly:
                    if(!HasActiveThresholds)
                    {
                        ActionType = RelayActionType.StateIn;
                    }
                    break;
            }
        }

        public override string ToString()
        {
            // Gives "RelayKey:LastState [ActionType] Interval", and the Interval part is empty
            // when it is null.
            return string.Format("{0}:{1} [{2}] {3}", RelayKey, LastState, ActionType, Interval);
        }
    }

    /// <summary>
    /// Controls up to eight relay outputs on port 0 of board 0. Every hardware call runs under
    /// _lock.
    /// </summary>
    internal class UniDAQPISOP16R16RelayDriver : IRelayDriver, IDisposable
    {
        private ushort wTotalBoard = new ushort();                  // Total numbers of found boards
        /// <summary>
        /// Open fills one slot per board found, starting from index 0.
        /// </summary>
        private UniDAQ.IXUD_CARD_INFO[] sCardInfo = new UniDAQ.IXUD_CARD_INFO[32];
        private UniDAQ.IXUD_DEVICE_INFO[] sDeviceInfo = new UniDAQ.IXUD_DEVICE_INFO[32];
        private ushort wInitialCode = new ushort();                 // IO card return code
        private ushort wBoardNo = new ushort();                     // Current board number in demo
        private ushort wOutputPort = new ushort();                  // Current output port number in demo
        private ushort wInputPort = new ushort();

        private const int PORT = 0;
        private const int DEVICE = 0;

        private readonly object _lock = new object();

        /// <summary>
        /// Output image, of which only bits 0 to 7 reach the hardware. Read replaces it with an
        /// eight-bit array built from the readback.
        /// </summary>
        private System.Collections.BitArray _bits = new System.Collections.BitArray(16);

        private bool _isOpened;

        public UniDAQPISOP16R16RelayDriver()
        {
        }

        public System.Collections.BitArray Bits
        {
            get => _bits;
            set => _bits = value;
        }

        public bool IsOpened => _isOpened;

        /// <summary>
        /// Reads the digital input port and maps bit i of the returned value to bits[i]. The
        /// driver's return code is kept in wInitialCode.
        /// </summary>
        public System.Collections.BitArray ReadDiByte()
        {
            lock (_lock)
            {
                uint ByteVal = 0;
                System.Collections.BitArray bits = new System.Collections.BitArray(new byte[1]);

                // read Di from the DI_DO card
                // port = 0, bit = 0~7
                wInitialCode = UniDAQ.Ixud_ReadDI(wBoardNo, wInputPort, ref ByteVal);

                for (int i = 0; i < 8; i++)
                {
                    if ((ByteVal & (1 << i)) == 0)
                    {
                        bits[i] = false;
                    }
                    else
                    {
                        bits[i] = true;
                    }
                }
                return bits;
            }
        }

        /// <summary>
        /// Updates one cached bit, then rebuilds the whole byte from bits 0 to 7, so every write
        /// rewrites all eight outputs. Example: with bits 0 and 2 set, Write(1, true) sends 7.
        /// Before Open it returns false and does not touch the hardware.
        /// </summary>
        public bool Write(int index, bool state)
        {
            lock (_lock)
            {
                if (!_isOpened) return false;
                _bits[index] = state;
                uint ByteVal = 0;// write value to the select DO port
                for (int i = 0; i < 8; i++)
                {
                    if (_bits[i]) ByteVal |= ((uint)1 << i);
                }
                // port = 0, bit = 0~7
                wInitialCode = UniDAQ.Ixud_WriteDO(wBoardNo, wOutputPort, ByteVal);
                return true;
            }
        }

        /// <summary>
        /// Rebuilds _bits from the output readback. Any exception is caught and gives false.
        /// </summary>
        public bool Read()
        {
            lock (_lock)
            {
                try
                {
                    _bits = new System.Collections.BitArray(new byte[1]);
                    uint ByteVal = 0;

                    wInitialCode = UniDAQ.Ixud_SoftwareReadbackDO(wBoardNo, wInputPort, ref ByteVal);//读取DO状态
                    for (int i = 0; i < 8; i++)
                    {
                        if ((ByteVal & (1 << i)) == 0)
                        {
                            _bits[i] = false;
                        }
                        else
                        {
                            _bits[i] = true;
                        }
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Throws if driver start-up fails or if no board is found. Otherwise it reads card info
        /// for every board and then selects board 0 and port 0.
        /// </summary>
        public bool Open()
        {
            lock (_lock)
            {
                // Driver initialization, and then you don't have to call it again when caling other functions
                wInitialCode = UniDAQ.Ixud_DriverInit(ref wTotalBoard);//在其它函数之前必须首先调用此函数，初始化驱动程序，敕令卡支持数量
                if (wInitialCode != 0)
                {
                    throw new Exception("Driver Initial Error! Error Code:" + wInitialCode.ToString());
                }

                byte[] szDriverVersion = new byte[20];
                if (wTotalBoard == 0)
                {
                    throw new Exception("No UniDAQ boards found!" + wInitialCode.ToString());
                }

                // Get board information
                for (UInt16 i = 0; i < wTotalBoard; i++)
                {
                    wInitialCode = UniDAQ.Ixud_GetCardInfo(i, ref sDeviceInfo[i], ref sCardInfo[i], szDriverVersion);
                }

                wBoardNo = 0;		// use the first board in the demo
                wOutputPort = 0;	// use the first port in the demo
                wInputPort = 0;

                // set all ports of board to IO port
                if (sCardInfo[wBoardNo].wDIOPorts > 1)
                {
                    wInitialCode = UniDAQ.Ixud_SetDIOModes32(wBoardNo, (uint)((1) << (wOutputPort)));
                }

                // This flag must be set before the loop below, because Write returns false while
                // the driver is closed. The lock is reentrant, so those nested Write calls do not
                // block.
                _isOpened = true;
                for (int i = 0; i < 8; i++)
                {
                    Write(i, false);
                }
                return true;
            }
        }

        /// <summary>
        /// The opened flag is cleared even if closing the driver throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                UniDAQ.Ixud_DriverClose();
            }
            finally
            {
                _isOpened = false;
            }
        }

        /// <summary>
        /// Runs lazily: each relay is made when the caller enumerates it, and the image is re-read
        /// before each one is taken from bit i.
        /// </summary>
        public IEnumerable<Relay> InitRelays()
        {
            for (int i = 0; i < 8; i++)
            {
                var relay = new Relay(i);
                Read();
                SetRelayState(i, relay);
                yield return relay;
            }
        }

        private void SetRelayState(int i, Relay relay)
        {
            if (_bits[i])
            {
                relay.State = RelayState.True;
            }
            else
            {
                relay.State = RelayState.False;
            }
        }

        /// <summary>
        /// The relay key is used directly as the bit index.
        /// </summary>
        public bool Read(Relay relay)
        {
            if (Read())
            {
                SetRelayState(relay.Key, relay);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The relay's State changes only when the driver accepted the write.
        /// </summary>
        public bool Write(Relay relay, RelayState state)
        {
            if (Write(relay.Key, state == RelayState.True))
            {
                relay.State = state;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Closing and then opening again also drives all eight outputs to false.
        /// </summary>
        public bool Reset()
        {
            Dispose();
            return Open();
        }
    }
}
