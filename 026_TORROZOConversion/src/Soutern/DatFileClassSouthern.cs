/*
 * Uses the same byte codes and names as the NorreLix DatFileClass, so a value casts between the
 * two unchanged.
 */
using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.Soutern {
	public enum DatFileClassSouthern : byte {
		Corona = 1,
		Floating = 2,
		Surface = 3,
		Internal = 4,
		Particle = 5,
		External = 6,
		Repetitive = 7,
		FloatingNarrow = 8,
		Vibration = 9,		
		Unloaded = 254,
		Undefined = 255
	}
}
