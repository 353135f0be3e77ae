/*
 * Holds one IEC 61850 signal path and the value, time and quality paths that Connection61850.Read
 * resolves from it. Read values are turned into doubles.
 */
using System;
using IEC61850.Common;

namespace JalvaRel.Server.CustomProtocols
{
	public class IedVariableInfo
	{
		/// <summary>
		/// Read overwrites this with the constraint that answered the specification request.
		/// </summary>
		public FunctionalConstraint FC { get; set; } = FunctionalConstraint.MX;

		public IedVariableInfo(string path)
		{
			Path = path;
		}

		public string Path { get; }

		/// <summary>
		/// Floats, integers and unsigned values pass through, and booleans become 1 or 0. Null and
		/// any other MMS type give NaN, which Read drops.
		/// </summary>
		public double GetValue(MmsValue value)
		{
			if (value == null)
				return double.NaN;

			switch (value.GetType())
			{
				case MmsType.MMS_FLOAT:
					return value.ToFloat();
				case MmsType.MMS_INTEGER:
				case MmsType.MMS_UNSIGNED:
					return value.ToInt32();
				case MmsType.MMS_BOOLEAN:
					return value.GetBoolean() ? 1 : 0;
				default:
					return double.NaN;
			}
		}

		public MmsType ValueType { get; set; }

		public string ValuePath { get; set; }

		public string TimePath { get; set; }

		public string QualityPath { get; set; }

		public bool IsUndefined => string.IsNullOrEmpty(ValuePath) && string.IsNullOrEmpty(TimePath);
	}
}
