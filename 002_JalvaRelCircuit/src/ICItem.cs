using System;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// A circuit element drawn between two points.
    /// </summary>
    public interface ICItem
    {
        Guid Id { get; set; }

        CircuitPoint P0 { get; set; }

        CircuitPoint P1 { get; set; }

        /// <summary>
        /// Drawing order of the element.
        /// </summary>
        int Order { get; set; }

        BaseCItemSettings Settings { get; set; }

        ElementConnectionType ConnectionType { get; }

        double Width { get; }

        /// <summary>
        /// Rotation in degrees.
        /// </summary>
        double Angle { get; }
    }
}
