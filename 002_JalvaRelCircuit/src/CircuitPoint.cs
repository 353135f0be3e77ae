using System;
using System.Collections.Generic;
using System.Windows;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// An end of a circuit element; Connections lists the ids of the points of other elements it
    /// is joined to.
    /// </summary>
    public class CircuitPoint
    {
        public CircuitPoint()
        {
        }

        public CircuitPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Guid Id { get; set; } = Guid.NewGuid();

        public double X { get; set; }

        public double Y { get; set; }

        public List<Guid> Connections { get; set; } = new List<Guid>();

        /// <summary>
        /// Same id, coordinates and connections, in a new object.
        /// </summary>
        public CircuitPoint Clone()
        {
            return new CircuitPoint(X, Y)
            {
                Id = Id,
                Connections = new List<Guid>(Connections)
            };
        }

        /// <summary>
        /// True when the other point lies nearer than eps.
        /// </summary>
        public bool IsClose(CircuitPoint other, double eps)
        {
            return DistanceTo(other) < eps;
        }

        /// <summary>
        /// True when both coordinates are the same.
        /// </summary>
        public bool IsEquals(CircuitPoint other)
        {
            return X == other.X && Y == other.Y;
        }

        /// <summary>
        /// Adds the id once; a point is never linked to itself.
        /// </summary>
        public void AddConnection(Guid id)
        {
            if (id != Id && !Connections.Contains(id))
                Connections.Add(id);
        }

        public double Distance(double x, double y)
        {
            return Math.Sqrt(Math.Pow(X - x, 2) + Math.Pow(Y - y, 2));
        }

        public double DistanceTo(CircuitPoint other)
        {
            return Distance(other.X, other.Y);
        }

        /// <summary>
        /// Turns a point about a centre by the angle in degrees (clockwise on screen, where Y grows
        /// downward).
        /// </summary>
        public static Point RotatePoint(Point point, Point center, double angle)
        {
            var radians = angle * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            return new Point(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
        }
    }
}
