using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    public class KeySignal : Signal
    {
        public KeySignal() : base(null)
        {
            // A placeholder group named "~" without an owner keeps Owner non-null. Device and
            // object come from ParentDevice instead.
            Owner = new DeviceGroup(null, null)
            {
                Name = "~"
            };
            // Empty setpoints are set up front, so the Setpoints getter never calls LoadSetpoints.
            Setpoints = new Setpoint[0];
        }

        public int ActualChannel
        {
            get;
            set;
        }

        public string Key
        {
            get;
            set;
        }

        /// <summary>
        /// Устройство, к которому привязан ключ
        /// </summary>
        public Device ParentDevice { get; set; }

        /// <summary>
        /// Получить устройство, к которому привязан ключ
        /// </summary>
        public override Device GetDevice()
        {
            return ParentDevice;
        }

        /// <summary>
        /// Получить объект устройства, к которому привязан ключ
        /// </summary>
        public override GeoObject GetObject()
        {
            // ParentDevice must be set before this is called.
            return ParentDevice.Owner;
        }
    }
}
