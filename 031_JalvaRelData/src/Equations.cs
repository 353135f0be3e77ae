using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// The time-difference-of-arrival equations of a source seen by four sensors: delays[i] is how much farther
    /// (in metres: time lag times speed) the source is from sensor i than from the nearest sensor. The unknowns are
    /// x = (X, Z, Y, r0), r0 the distance to the nearest sensor; Fk4 is |P - Sk| - (r0 + delays[k]) for sensor k.
    /// F1..F3 are the equations of sensors 0..2 for a first estimate in the plane at the sensors' mean height Y,
    /// unknowns (X, Z, r0).
    /// </summary>
    public class Equations
    {
        private readonly double[] _delays;
        private readonly SensorPoint[] _sensors;
        private readonly double _meanY;

        public Equations(double[] delays, SensorPoint[] sensors)
        {
            _delays = delays;
            _sensors = sensors;
            foreach (var s in sensors)
                _meanY += s.Y / sensors.Length;
        }

        private double Residual(int k, double x, double y, double z, double r0)
        {
            var s = _sensors[k];
            return Math.Sqrt((x - s.X) * (x - s.X) + (y - s.Y) * (y - s.Y) + (z - s.Z) * (z - s.Z)) - (r0 + _delays[k]);
        }

        public double F1(double[] x) => Residual(0, x[0], _meanY, x[1], x[2]);

        public double F2(double[] x) => Residual(1, x[0], _meanY, x[1], x[2]);

        public double F3(double[] x) => Residual(2, x[0], _meanY, x[1], x[2]);

        public double F14(double[] x) => Residual(0, x[0], x[2], x[1], x[3]);

        public double F24(double[] x) => Residual(1, x[0], x[2], x[1], x[3]);

        public double F34(double[] x) => Residual(2, x[0], x[2], x[1], x[3]);

        public double F44(double[] x) => Residual(3, x[0], x[2], x[1], x[3]);
    }
}
