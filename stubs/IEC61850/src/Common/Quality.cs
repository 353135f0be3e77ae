// Stand-in for IEC61850.Common.Quality of the libiec61850 C# wrapper.
namespace IEC61850.Common
{
    public class Quality
    {
        public Quality(Validity validity)
        {
            Validity = validity;
        }

        public Validity Validity { get; }
    }
}
