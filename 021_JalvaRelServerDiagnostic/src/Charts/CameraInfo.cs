/*
 * Copies the settings of a WPF ProjectionCamera into a plain object and back, so a camera view can
 * be stored as an XML string. Create reads a camera into a CameraInfo, and ToXml serializes that
 * result. FromXml goes the other way: it deserializes a CameraInfo and applies it with Setup to a
 * new OrthographicCamera. FieldOfView carries only the orthographic Width. Both XML methods catch
 * every exception and return null or an empty string instead.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System.Windows.Media.Media3D;
    using JalvaRel.Server;
    using netExtensionLib.Xml;

    public class CameraInfo
    {
        private double _farPlaneDistance;
        private double _nearPlaneDistance;
        private P3D _position;
        private P3D _upDirection;
        private P3D _lookDirection;
        private double _fieldOfView;

        public double FarPlaneDistance
        {
            get { return _farPlaneDistance; }
            set { _farPlaneDistance = value; }
        }

        public double NearPlaneDistance
        {
            get { return _nearPlaneDistance; }
            set { _nearPlaneDistance = value; }
        }

        public P3D Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public P3D UpDirection
        {
            get { return _upDirection; }
            set { _upDirection = value; }
        }

        public P3D LookDirection
        {
            get { return _lookDirection; }
            set { _lookDirection = value; }
        }

        public double FieldOfView
        {
            get { return _fieldOfView; }
            set { _fieldOfView = value; }
        }

        /// <summary>
        /// Position must be converted with To because the camera wants a Point3D, while the two
        /// directions use ToV because they are Vector3D. Position, LookDirection and UpDirection
        /// must all be non-null here. Width is written only when the camera is orthographic; for
        /// any other camera type FieldOfView is ignored.
        /// </summary>
        public void Setup(ProjectionCamera camera)
        {
            camera.FarPlaneDistance = FarPlaneDistance;
            camera.LookDirection = LookDirection.ToV();
            camera.NearPlaneDistance = NearPlaneDistance;
            camera.Position = Position.To();
            camera.UpDirection = UpDirection.ToV();

            var orthographic = camera as OrthographicCamera;

            if (orthographic != null)
            {
                orthographic.Width = FieldOfView;
            }
        }

        /// <summary>
        /// Returns null for a null or empty string and also when deserialization or Setup throws.
        /// Otherwise the result is always an OrthographicCamera, so the stored FieldOfView becomes
        /// its Width.
        /// </summary>
        public static OrthographicCamera FromXml(string xml)
        {
            try
            {
                if (!string.IsNullOrEmpty(xml))
                {
                    OrthographicCamera camera = new OrthographicCamera();

                    xml.StringDeserializeAs<CameraInfo>().Setup(camera);

                    return camera;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception in Create or in serialization gives string.Empty rather than propagating.
        /// </summary>
        public static string ToXml(ProjectionCamera camera)
        {
            try
            {
                return Create(camera).StringSerializeAs();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// For any camera that is not an OrthographicCamera, FieldOfView stays at its default of 0.
        /// </summary>
        public static CameraInfo Create(ProjectionCamera camera)
        {
            CameraInfo info = new CameraInfo
            {
                FarPlaneDistance = camera.FarPlaneDistance,
                LookDirection = P3D.From(camera.LookDirection),
                NearPlaneDistance = camera.NearPlaneDistance,
                Position = P3D.From(camera.Position),
                UpDirection = P3D.From(camera.UpDirection)
            };

            var orthographic = camera as OrthographicCamera;

            if (orthographic != null)
            {
                info.FieldOfView = orthographic.Width;
            }

            return info;
        }

        /// <summary>
        /// A mutable X/Y/Z triple used for both Point3D and Vector3D. It has public setters and the
        /// implicit parameterless constructor.
        /// </summary>
        public class P3D
        {
            public double X { get; set; }

            public double Y { get; set; }

            public double Z { get; set; }

            public static P3D From(Point3D src)
            {
                return new P3D
                {
                    X = src.X,
                    Y = src.Y,
                    Z = src.Z
                };
            }

            public Point3D To()
            {
                return new Point3D(X, Y, Z);
            }

            public static P3D From(Vector3D src)
            {
                return new P3D
                {
                    X = src.X,
                    Y = src.Y,
                    Z = src.Z
                };
            }

            public Vector3D ToV()
            {
                return new Vector3D(X, Y, Z);
            }

            /// <summary>
            /// Interpolation formats each double with the current culture, so X = 1.5 may appear as
            /// "1.5" or "1,5". The ';' separator keeps the parts apart in either case.
            /// </summary>
            public override string ToString()
            {
                return $"{X};{Y};{Z}";
            }
        }
    }
}
