/*
 * Settable base of IProviderData items; each subclass decides how its Content bytes are stored.
 */
using System;
using DALNORIO.AppLevel.Data.Stack;

namespace DALNORIO.AppLevel.Data
{
    public abstract class BaseProviderData : IProviderData
    {
        public string DataType { get; set; }
        public DateTime Time { get; set; }
        public SensorId Id { get; set; }
        public abstract byte[] Content { get; set; }
    }
}
