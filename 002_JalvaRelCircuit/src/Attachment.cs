using System;
using System.Collections.Generic;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// A sensor fitted to an element (ParentId) holding the device channels it measures.
    /// </summary>
    public class Attachment
    {
        /// <summary>
        /// Full type name of the visual (<see cref="IAttachmentVisual"/>) that draws it.
        /// </summary>
        public string Type { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Id of the element the sensor is fitted to.
        /// </summary>
        public Guid ParentId { get; set; }

        public List<DevId> Devices { get; set; } = new List<DevId>();

        /// <summary>
        /// Distance of the sensor along the line, in metres, for channels without their own.
        /// </summary>
        public double? Offset { get; set; }

        /// <summary>
        /// Position relative to the centre of the parent element.
        /// </summary>
        public CircuitPoint RelativePosition { get; set; }
    }
}
