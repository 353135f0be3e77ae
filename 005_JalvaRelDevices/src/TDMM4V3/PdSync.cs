/*
 * A view model for the PD synchronization settings. The constructor unpacks the SyncType bit field
 * and related values from a stPDSetupInfo, and Set packs them back into one. Four flags select
 * sync sources by bit, and Manual is a derived view that is true when none of them is set. The
 * usual order is to construct from the current setup, let the UI edit, then call Set on the
 * structure to be written.
 */
using JalvaRel.UI;
using JalvaRel.Data.TDMM4PDv3;
using System;
using System.Collections;

namespace JalvaRel.Devices.TDMM4V3
{
    class PdSync : BaseViewModel
    {


        public PdSync(stPDSetupInfo source)
        {
            // BitArray maps index 0 to the least significant bit: SyncType 5 (binary 0101) gives
            // Ch1 and Pt1 true, and Power and Pt2 false.
            var bitarray = new BitArray(new byte[] { source.SyncType });
            Ch1 = bitarray[0];
            Power = bitarray[1];
            Pt1 = bitarray[2];
            Pt2 = bitarray[3];

            PhShifts = source.PhShifts;
            // Any nonzero value counts as enabled.
            DoCalcPowerShift = source.DoCalcPowerShift > 0;
            SyncFrequency = source.SyncFrequency;
        }

        bool _doCalcPowerShift;
        public bool DoCalcPowerShift
        {
            get => _doCalcPowerShift;
            set
            {
                _doCalcPowerShift = value;
                OnPropertyChanged();
            }
        }
        float _syncFrequency = 50.0f;
        public float SyncFrequency
        {
            get => _syncFrequency;
            set
            {
                // Only values strictly between 0.1 and 300 are stored; any other value keeps the
                // old one, and the notification still fires so the control reverts.
                if (value > 0.1 && value < 300) _syncFrequency = value;
                OnPropertyChanged();
            }
        }

        bool _ch1;
        public bool Ch1
        {
            get => _ch1;
            set
            {
                if (_ch1 == value) return;
                _ch1 = value;
                OnPropertyChanged();
                // Every source flag affects Manual, so each setter re-announces it; an unchanged
                // value returns early without notifying.
                OnPropertyChanged("Manual");
            }
        }

        bool _power;
        public bool Power
        {
            get => _power;
            set
            {
                if (_power == value) return;
                _power = value;
                OnPropertyChanged();
                OnPropertyChanged("Manual");
            }
        }

        bool _pt1;
        public bool Pt1
        {
            get => _pt1;
            set
            {
                if (_pt1 == value) return;
                _pt1 = value;
                OnPropertyChanged();
                OnPropertyChanged("Manual");
            }
        }

        bool _pt2;
        public bool Pt2
        {
            get => _pt2;
            set
            {
                if (_pt2 == value) return;
                _pt2 = value;
                OnPropertyChanged();
                OnPropertyChanged("Manual");
            }
        }

        public ushort[] PhShifts { get; set; }

        public bool Manual
        {
            get => !Ch1 && !Power && !Pt1 && !Pt2;
            set
            {
                // Turning Manual off with no source selected picks Ch1, so the state actually
                // leaves manual; if a source is already set, nothing changes.
                if (!value)
                {
                    if (!Ch1 && !Power && !Pt1 && !Pt2) Ch1 = true;
                }
                else
                {
                    // Clears all four sources; each setter raises both its own notification and
                    // Manual's.
                    Ch1 = Power = Pt1 = Pt2 = false;
                }
            }
        }

        public void Set(ref stPDSetupInfo source)
        {
            // Starting from the current SyncType keeps bits 4 to 7 as they were; only bits 0 to 3
            // are overwritten.
            var bytes = new byte[] { source.SyncType };
            var bitarray = new BitArray(bytes);
            bitarray[0] = Ch1;
            bitarray[1] = Power;
            bitarray[2] = Pt1;
            bitarray[3] = Pt2;
            bitarray.CopyTo(bytes, 0);
            source.SyncType = bytes[0];
            source.PhShifts = PhShifts;
            // Written back as 1 or 0, so any nonzero value read by the constructor returns as 1.
            source.DoCalcPowerShift = DoCalcPowerShift ? (ushort)1 : (ushort)0;
            source.SyncFrequency = SyncFrequency;
        }
    }
}
