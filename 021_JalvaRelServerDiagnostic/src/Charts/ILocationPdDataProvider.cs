/*
 * Starts an asynchronous measurement that yields pulse device data, paired with a synchronous
 * Abort call.
 */
using JalvaRel.Data;
using System.Threading.Tasks;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public interface ILocationPdDataProvider
	{
		Task<IPdDevice<IComplexPulse>> StartMeasurement();

		void Abort();
	}
}
