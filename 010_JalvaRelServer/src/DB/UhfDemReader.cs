/*
 * Declares an address tag and a resolver mapping tag and channel to an optional number.
 */
using JalvaRel.Server.DB;


namespace JalvaRel.Server.DB
{
    enum AddressResolverAddress
    {
        EnergyUHF = 0,
    }

    interface IAddressResolver
    {
        string[] Devices { get; }

        int? Resolve(AddressResolverAddress tag, int channel);
    }
}
