/*
 * Holds a time-stamped vector both as a Cartesian Components list and as polar values (magnitude,
 * direction or azimuth, polar angle) kept in a Guid-keyed table, so a value can be read by its
 * data field id through GetValueFor. Setting Magnitude, Direction, AzimuthAngle or PolarAngle
 * recomputes the first two or three Components from the stored magnitude and angles. The
 * arithmetic operators work on Components, and only vector + and / refresh the stored magnitude
 * and direction. Direction and AzimuthAngle write the same key and both radian fields, but
 * Direction reads and writes degrees. Vector-by-vector operators require equal dimensions and keep
 * the later time stamp.
 */
namespace CALLAREL.ACQ.MathFunctions {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class Vector {
        /// <summary>
        /// Creates a planar vector with fresh random keys; the chained constructor has already set
        /// two NaN components.
        /// </summary>
        public Vector()
            : this(Guid.NewGuid(), Guid.NewGuid()) {
            this._dimension = 2;
        }

        /// <summary>
        /// Components holds one NaN entry per dimension.
        /// </summary>
        public Vector(int dimension)
            : this(Guid.NewGuid(), Guid.NewGuid()) {
            this._dimension = dimension;
            // Replaces the two-entry list from the chained constructor, while the table keeps only
            // the magnitude and azimuth keys. A dimension below 2 makes the Magnitude and
            // Direction setters throw ArgumentOutOfRangeException.
            this.Components = Enumerable.Repeat(double.NaN, dimension).ToList();
        }

        private DateTime _timeStamp;

        private double _magnitude = double.NaN;
        private double _direction = double.NaN;
        private double _azimuthAngle = 0.0;
        /// <summary>
        /// The polar angle starts at PI/2, whose sine is 1, so the azimuth-based formulas match the
        /// planar cos/sin split until a polar angle is set.
        /// </summary>
        private double _polarAngle = Math.PI / 2.0;

        /// <summary>
        /// Maps each key passed to a Guid constructor to its current value; vectors built from raw
        /// components leave it empty.
        /// </summary>
        private readonly Dictionary<Guid, double> _values = new Dictionary<Guid, double>();

        private readonly Guid _magnitudeGuid;
        private readonly Guid _directionGuid;
        private readonly Guid _azimuthAngleGuid;
        private readonly Guid _polarAngleGuid;

        private readonly int _dimension;

        /// <summary>
        /// Passing the same Guid twice makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public Vector(Guid magnitudeGuid, Guid azimuthAngleGuid) {
            this._magnitudeGuid = magnitudeGuid;
            this._directionGuid = this._azimuthAngleGuid = azimuthAngleGuid;
            this._values.Add(magnitudeGuid, double.NaN);
            this._values.Add(azimuthAngleGuid, double.NaN);
            this._timeStamp = DateTime.MinValue;

            this._dimension = 2;

            this.Components = new List<double>(this._dimension) { double.NaN, double.NaN };
        }

        /// <summary>
        /// Note the parameter order, with the polar angle id before the azimuth id; all three ids
        /// must differ.
        /// </summary>
        public Vector(Guid magnitudeGuid, Guid polarAngleGuid, Guid azimuthAngleGuid) {
            this._magnitudeGuid = magnitudeGuid;
            this._directionGuid = this._azimuthAngleGuid = azimuthAngleGuid;
            this._polarAngleGuid = polarAngleGuid;
            this._values.Add(magnitudeGuid, double.NaN);
            this._values.Add(azimuthAngleGuid, double.NaN);
            this._values.Add(polarAngleGuid, double.NaN);
            this._dimension = 3;
            this.Components = new List<double>(this._dimension) { double.NaN, double.NaN, double.NaN };
            this._timeStamp = DateTime.MinValue;
        }

        /// <summary>
        /// Sets no keys, so the four angle and magnitude setters throw KeyNotFoundException on this
        /// vector and GetValueFor returns NaN for any id.
        /// </summary>
        public Vector(params double[] components) {
            this._dimension = components.Length;
            this.Components = new List<double>(components);
            this._timeStamp = DateTime.MinValue;
        }

        /// <summary>
        /// The time stamp is kept as given, without the UTC conversion the TimeStamp setter
        /// applies.
        /// </summary>
        public Vector(DateTime timeStamp, params double[] components) {
            this._dimension = components.Length;
            this.Components = new List<double>(components);
            this._timeStamp = timeStamp;
        }

        public DateTime TimeStamp {
            get {
                return this._timeStamp;
            }
            set {
                // Local and unspecified kinds are converted to UTC, so stamps set here compare on
                // one clock.
                this._timeStamp = value.ToUniversalTime();
            }
        }

        public int Dimension {
            get {
                return this._dimension;
            }
        }

        public List<double> Components { get; private set; }

        public double Direction {
            get {
                // Converts the stored radians to degrees and wraps them into 0..360. For example,
                // 450 gives n = 1 and so 90; -90 gives n = 0, so -90 + 360 = 270; NaN stays NaN.
                double result = this._direction * 180.0 / Math.PI;

                double n = Math.Truncate(result / 360.0);
                if (n >= 1.0) {
                    result -= n * 360.0;
                } else if (result < 0.0) {
                    result -= (n - 1) * 360.0;
                }
                return result;
            }

            set {
                // Degrees in, stored as radians.
                this._values[this._directionGuid] = this._direction = this._azimuthAngle = value * Math.PI / 180.0;

                // Uses the stored magnitude and ignores the polar angle. Setting Direction before
                // Magnitude leaves NaN components until Magnitude is set; magnitude 2 at 90
                // degrees gives about (0, 2).
                this.Components[0] = this._magnitude * Math.Cos(this._azimuthAngle);
                this.Components[1] = this._magnitude * Math.Sin(this._azimuthAngle);
            }
        }

        public double Magnitude {
            get {
                return this._magnitude;
            }
            set {
                // Recomputes the components with the planar split from the azimuth field, ignoring
                // the polar angle.
                this._magnitude = this._values[this._magnitudeGuid] = value;
                this.Components[0] = this._magnitude * Math.Cos(this._azimuthAngle);
                this.Components[1] = this._magnitude * Math.Sin(this._azimuthAngle);
            }
        }

        public double AzimuthAngle {
            get {
                return this._azimuthAngle;
            }

            set {
                // Radian based azimuth angle - value not changed.
                this._values[this._azimuthAngleGuid] = this._direction = this._azimuthAngle = value;

                // Unlike the Direction setter, this scales by the sine of the polar angle; with
                // the default PI/2 both give the same result. A third component is left unchanged.
                this.Components[0] = this._magnitude * Math.Sin(this._polarAngle) * Math.Cos(this._azimuthAngle);
                this.Components[1] = this._magnitude * Math.Sin(this._polarAngle) * Math.Sin(this._azimuthAngle);
            }
        }

        public double PolarAngle {
            get {
                return this._polarAngle;
            }

            set {
                // The table lookup throws KeyNotFoundException on vectors with no polar angle
                // entry, before any component changes.
                this._polarAngle = this._values[this._polarAngleGuid] = value;
                this.Components[0] = this._magnitude * Math.Sin(this._polarAngle) * Math.Cos(this._azimuthAngle);
                this.Components[1] = this._magnitude * Math.Sin(this._polarAngle) * Math.Sin(this._azimuthAngle);
                if (this._dimension > 2) {
                    // The polar angle is measured from this axis; for example, a polar angle of 0
                    // puts the whole magnitude here and zeroes the first two components.
                    this.Components[2] = this._magnitude * Math.Cos(this._polarAngle);
                }
            }
        }

        /// <summary>
        /// Copies only the components and the raw time stamp. This vector's magnitude, direction
        /// and table values stay as they were, so GetValueFor and the Magnitude and Direction
        /// getters do not reflect the copy.
        /// </summary>
        public void Set(Vector v) {
            if (v.Dimension != this.Dimension) {
                throw new Exception("Vector Set operation on vectors of different dimensions");
            }

            for (int i = 0; i < this.Dimension; ++i) {
                this.Components[i] = v.Components[i];
            }
            this._timeStamp = v.TimeStamp;
        }

        /// <summary>
        /// Returns a new vector whose stored magnitude and direction stay NaN; the same holds for
        /// scalar subtraction and multiplication.
        /// </summary>
        public static Vector operator +(Vector v1, double operand) {
            var v = new Vector(v1.Dimension);
            for (int i = 0; i < v1.Dimension; i++) {
                v.Components[i] = v1.Components[i] + operand;
            }
            v.TimeStamp = v1.TimeStamp;
            return v;
        }
        public static Vector operator -(Vector v1, double operand) {
            var v = new Vector(v1.Dimension);
            for (int i = 0; i < v1.Dimension; i++) {
                v.Components[i] = v1.Components[i] - operand;
            }
            v.TimeStamp = v1.TimeStamp;
            return v;
        }


        /// <summary>
        /// Divides the components of v1 itself and returns that same instance, then recomputes the
        /// magnitude over all components and the direction from the first two, in radians. For
        /// example, (6, 8) / 2 gives (3, 4), magnitude 5 and direction atan2(4, 3). A zero divisor
        /// yields infinities or NaN rather than an exception.
        /// </summary>
        public static Vector operator /(Vector v1, double divisor) {
            var vector = v1;
            for (int i = 0; i < vector.Dimension; ++i) {
                vector.Components[i] = vector.Components[i] / divisor;
            }
            double sum = vector.Components.Sum(component => component * component);
            vector._magnitude = Math.Sqrt(sum);
            vector._direction = Math.Atan2(vector.Components[1], vector.Components[0]);
            return vector;
        }

        public static Vector operator *(Vector v1, double factor) {
            var v = new Vector(v1.Dimension);
            for (int i = 0; i < v1.Dimension; ++i) {
                v.Components[i] = v1.Components[i] * factor;
            }
            v.TimeStamp = v1.TimeStamp;
            return v;
        }

        /// <summary>
        /// Multiplies component by component rather than forming a dot or cross product; the result
        /// has NaN magnitude and direction.
        /// </summary>
        public static Vector operator *(Vector v1, Vector v2) {
            if (v1.Dimension != v2.Dimension) {
                throw new Exception("Vector addition operation on vectors of different dimensions");
            }
            var vector = new Vector(v1.Dimension);
            for (int i = 0; i < v1.Dimension; ++i) {
                vector.Components[i] = v1.Components[i] * v2.Components[i];
            }
            vector.TimeStamp = v1.TimeStamp > v2.TimeStamp ? v1.TimeStamp : v2.TimeStamp;
            return vector;
        }

        /// <summary>
        /// Besides /, this is the only operator that refreshes magnitude and direction, so
        /// accumulating with += keeps Magnitude and Direction readable; AzimuthAngle still reads 0.
        /// </summary>
        public static Vector operator +(Vector v1, Vector v2) {
            if (v1.Dimension != v2.Dimension) {
                throw new Exception("Vector addition operation on vectors of different dimensions");
            }
            var vector = new Vector(v1.Dimension);
            for (int i = 0; i < v1.Dimension; ++i) {
                vector.Components[i] = v1.Components[i] + v2.Components[i];
            }
            double sum = vector.Components.Sum(component => component * component);
            vector._magnitude = Math.Sqrt(sum);
            vector._direction = Math.Atan2(vector.Components[1], vector.Components[0]);
            vector.TimeStamp = v1.TimeStamp > v2.TimeStamp ? v1.TimeStamp : v2.TimeStamp;
            return vector;
        }

        public static Vector operator -(Vector v1, Vector v2) {
            if (v1.Dimension != v2.Dimension) {
                throw new Exception("Vector subtraction operation on vectors of different dimensions");
            }
            var v = new Vector(v1.Dimension);
            for (int i = 0; i < v1.Dimension; ++i) {
                v.Components[i] = v1.Components[i] - v2.Components[i];
            }
            v.TimeStamp = v1.TimeStamp > v2.TimeStamp ? v1.TimeStamp : v2.TimeStamp;
            return v;
        }

        /// <summary>
        /// For the direction key, which is also the azimuth key, returns degrees wrapped as in
        /// Direction; other keys return the raw stored value. An unknown key makes the indexer
        /// throw, which is caught and returned as NaN. Only the property setters write the table,
        /// so vectors produced by operators read NaN here.
        /// </summary>
        public double GetValueFor(Guid id) {
            try {
                if (id == _directionGuid) {
                    double result = this._values[id] * 180.0 / Math.PI;

                    double n = Math.Truncate(result / 360.0);
                    if (n >= 1.0) {
                        result -= n * 360.0;
                    } else if (result < 0.0) {
                        result -= (n - 1) * 360.0;
                    }
                    return result;
                }
                return this._values[id];
            }
            catch (Exception) {
                return double.NaN;
            }
        }
    }
}
