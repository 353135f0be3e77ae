/*
 * Status records: SPDSBInfo holds a stage, HW, RSSI and a version string, and DALNORIOSt carries
 * an item's Id, addresses, on flag, time, subtype code, board info and further fields.
 */
using System;

namespace DALNORIO.Data
{
    public class SPDSBInfo
    {
        public DALNORIOOpStage Stage { get; set; } = DALNORIOOpStage.None;
        public int HW { get; set; } = -1;
        public int RSSI { get; set; }
        public string Ver { get; set; }
    }
    public class DALNORIOSt
    {
        public string Id { get; set; }
        public string Ip { get; set; }
        public string Mac { get; set; }
        public bool On { get; set; }
        public DateTime Time { get; set; }
        public int St { get; set; }
        /// <summary>
        /// Subtype is not serialized and is computed by casting St, so only St needs to be stored
        /// or set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DALNORIOSubtype Subtype
        {
            get
            {
                try
                {
                    return (DALNORIOSubtype)St;
                }
                catch
                {
                    return DALNORIOSubtype.UHF;
                }
            }
        }
        public SPDSBInfo Bi { get; set; }
        public byte FT { get; set; }
        public float FF1 { get; set; }
        public float FF2 { get; set; }
        public byte Er { get; set; }
    }
}
