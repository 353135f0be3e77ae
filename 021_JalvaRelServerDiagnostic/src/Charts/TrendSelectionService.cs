/*
 * Tracks which of six trend contents are switched on, each with the time it was last set through
 * its property, and keeps Selection as at most three of them. Setting a content property runs
 * ResetSelection. When that content is being turned on it goes first, the other selected contents
 * follow newest first, and any beyond three are switched off through Select, which does not
 * recurse. The flags can be packed into one byte and restored from it, one bit per content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public class TrendSelectionService : INotifyPropertyChanged
	{
		public bool AmpQ2
		{
			get => _ampQ2;
			set
			{
				_ampQ2 = value;
				// ResetSelection runs before the timestamp is updated, so the new time only
				// affects ordering in later changes.
				ResetSelection(RuntimeTrendContent.AmpQ2, value);
				this.OnPropertyChanged("AmpQ2");
				_ampQ2Time = DateTime.Now;
			}
		}

		public bool Amp
		{
			get => _amp;
			set
			{
				_amp = value;
				ResetSelection(RuntimeTrendContent.Amp, value);
				this.OnPropertyChanged("Amp");
				_ampTime = DateTime.Now;
			}
		}

		public bool Pow
		{
			get => _pow;
			set
			{
				_pow = value;
				ResetSelection(RuntimeTrendContent.Power, value);
				this.OnPropertyChanged("Pow");
				_powTime = DateTime.Now;
			}
		}

		public bool Count
		{
			get => _count;
			set
			{
				_count = value;
				ResetSelection(RuntimeTrendContent.Count, value);
				this.OnPropertyChanged("Count");
				_countTime = DateTime.Now;
			}
		}

		public bool AmpMax
		{
			get => _ampMax;
			set
			{
				_ampMax = value;
				ResetSelection(RuntimeTrendContent.AmpMax, value);
				this.OnPropertyChanged("AmpMax");
				_ampMaxTime = DateTime.Now;
			}
		}

		public bool Current
		{
			get => _current;
			set
			{
				_current = value;
				ResetSelection(RuntimeTrendContent.Current, value);
				this.OnPropertyChanged("Current");
				_currentTime = DateTime.Now;
			}
		}

		/// <summary>
		/// Assigning Selection directly raises no notification and leaves the flags unchanged.
		/// </summary>
		public RuntimeTrendContent[] Selection { get => _selection; set => _selection = value; }

		/// <summary>
		/// This order breaks ties: with equal timestamps the stable descending sort keeps Amp,
		/// AmpQ2, Power, Count, AmpMax, Current.
		/// </summary>
		public IEnumerable<Tuple<RuntimeTrendContent, bool, DateTime>> AllItems
		{
			get
			{
				yield return new Tuple<RuntimeTrendContent, bool, DateTime>(RuntimeTrendContent.Amp, _amp, _ampTime);
				yield return new Tuple<RuntimeTrendContent, bool, DateTime>(RuntimeTrendContent.AmpQ2, _ampQ2, _ampQ2Time);
				yield return new Tuple<RuntimeTrendContent, bool, DateTime>(RuntimeTrendContent.Power, _pow, _powTime);
				yield return new Tuple<RuntimeTrendContent, bool, DateTime>(RuntimeTrendContent.Count, _count, _countTime);
				yield return new Tuple<RuntimeTrendContent, bool, DateTime>(RuntimeTrendContent.AmpMax, _ampMax, _ampMaxTime);
				yield return new Tuple<RuntimeTrendContent, bool, DateTime>(RuntimeTrendContent.Current, _current, _currentTime);
			}
		}

		/// <summary>
		/// Sets a flag and raises its notification without reselecting or stamping a time, which
		/// lets ResetSelection switch contents off without calling itself again.
		/// </summary>
		public void Select(RuntimeTrendContent element, bool value)
		{
			switch (element)
			{
				case RuntimeTrendContent.Amp:
					_amp = value;
					this.OnPropertyChanged("Amp");
					break;
				case RuntimeTrendContent.AmpQ2:
					_ampQ2 = value;
					this.OnPropertyChanged("AmpQ2");
					break;
				case RuntimeTrendContent.AmpMax:
					_ampMax = value;
					this.OnPropertyChanged("AmpMax");
					break;
				case RuntimeTrendContent.Count:
					_count = value;
					this.OnPropertyChanged("Count");
					break;
				case RuntimeTrendContent.Current:
					_current = value;
					this.OnPropertyChanged("Current");
					break;
				case RuntimeTrendContent.Power:
					_pow = value;
					this.OnPropertyChanged("Pow");
					break;
			}
		}

		private void ResetSelection(RuntimeTrendContent? current, bool? value)
		{
			// From a setter, current is the changed content; with both arguments null, as from
			// FromByte, the selected contents are ranked by time alone.
			List<RuntimeTrendContent> contents = new List<RuntimeTrendContent>();
			int alreadyAdded = 0;
			IEnumerable<Tuple<RuntimeTrendContent, bool, DateTime>> AllSelected;
			if(current.HasValue && value.HasValue)
			{
				AllSelected = AllItems.Where(s => s.Item2 && s.Item1 != current.Value);
				if(value.Value)
				{
					contents.Add(current.Value);
					alreadyAdded++;
				}
			}
			else
			{
				AllSelected = AllItems.Where(s => s.Item2);
			}

			// Example: with the defaults Amp, AmpQ2 and Pow on and all timestamps equal, turning
			// Count on keeps Count, Amp and AmpQ2 and turns Pow off.
			foreach (var item in AllSelected.OrderByDescending(s => s.Item3))
			{
				if(alreadyAdded>=3)
				{
					Select(item.Item1, false);
				}
				else
				{
					contents.Add(item.Item1);
					alreadyAdded++;
				}
			}
			_selection = contents.ToArray();
			if (_selection.Length == 0)
			{
				// An empty selection turns Amp on through its property, which runs this method
				// again and leaves Amp as the only selected content.
				Amp = true;
			}
			OnPropertyChanged("Selection");
		}

		/// <summary>
		/// Defaults are Amp, AmpQ2 and Pow on; timestamps start at MinValue, so contents never set
		/// rank oldest.
		/// </summary>
		private bool _ampQ2 = true;
		private DateTime _ampQ2Time = DateTime.MinValue;
		private bool _amp = true;
		private DateTime _ampTime = DateTime.MinValue;
		private bool _pow = true;
		private DateTime _powTime = DateTime.MinValue;
		private bool _count = false;
		private DateTime _countTime = DateTime.MinValue;
		private bool _ampMax = false;
		private DateTime _ampMaxTime = DateTime.MinValue;
		private bool _current = false;
		private DateTime _currentTime = DateTime.MinValue;

		private RuntimeTrendContent[] _selection = new RuntimeTrendContent[0];

		public static TrendSelectionService FromByte(byte selection)
		{
			var res = new TrendSelectionService();
			// BitArray treats bit 0 as the least significant bit: 0x23 turns on Amp, Pow and
			// AmpQ2.
			var ba = new BitArray(new byte[] { selection });
			res._amp = ba[0];
			res._pow = ba[1];
			res._count = ba[2];
			res._ampMax = ba[3];
			res._current = ba[4];
			res._ampQ2 = ba[5];
			// Rebuilds Selection from the restored flags, keeping at most three and switching off
			// the rest.
			res.ResetSelection(null, null);
			return res;
		}

		public byte ToByte()
		{
			var res = new byte[1];
			// Bits follow the same order FromByte reads them; the two high bits are always zero.
			var ba = new BitArray(new[] { _amp, _pow, _count, _ampMax, _current, _ampQ2, false, false });
			ba.CopyTo(res, 0);
			return res[0];
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
