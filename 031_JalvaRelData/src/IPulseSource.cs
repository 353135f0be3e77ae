using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A pulse that carries its sampled form.
    /// </summary>
    public interface IPulseSource
    {
        List<ADCPoint> Points { get; set; }
    }
}
