/*
 * One saved circuit element, with a type string, id, two endpoints and settings, plus the midpoint
 * distance and deep copy that the package's neighbour search and group trimming use.
 */
using System;
using System.Collections.Generic;

namespace JalvaRel.Circuit
{
    public class SavePackageItem
    {
        // тип элемента
        public string Type { get; set; }
        public Guid Id { get; set; }
        // точки
        public CircuitPoint P0 { get; set; }
        public CircuitPoint P1 { get; set; }

        /// <summary>
        /// Compares midpoints; if either item lacks an endpoint it returns double.MaxValue so it
        /// sorts last. Example: midpoints (2,0) and (2,4) give 4.
        /// </summary>
        public double DistanceTo(SavePackageItem other)
        {
            if(P0 == null || P1 == null || other.P0 == null ||other.P1 == null)
                return double.MaxValue;
            return Math.Sqrt(
                Math.Pow((P0.X + P1.X) / 2 - (other.P0.X + other.P1.X) / 2, 2) +
                Math.Pow((P0.Y + P1.Y) / 2 - (other.P0.Y + other.P1.Y) / 2, 2));
        }
        // для отождествления типа
        public int Order { get; set; }
        public BaseCItemSettings Settings { get; set; }
        public IEnumerable<CircuitPoint> GetPoints()
        {
            if (P0 != null) 
                yield return P0;
            if (P1 != null)
                yield return P1;
        }
        /// <summary>
        /// Points and settings go through their own Clone methods instead of being shared.
        /// </summary>
        public SavePackageItem Clone()
        {
            return new SavePackageItem
            {
                Type = Type,
                Id = Id,
                Order = Order,
                P0 = P0.Clone(),
                P1 = P1.Clone(),
                Settings = Settings.Clone()
            };
        }
    }
}
