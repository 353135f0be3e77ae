/*
 * A key and value string pair kept in a GeoObject's Settings list. Both properties store whatever
 * is assigned, including null.
 */
namespace JalvaRel.CommonObjects
{
    public class GeoObjectSetting
    {
        private string _key;
        private string _value;
        public string Key
        {
            get { return _key; }
            set
            {
                _key = value;
            }
        }
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
            }
        }
    }
}
