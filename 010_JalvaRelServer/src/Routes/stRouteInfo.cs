/*
 * With Pack = 1 the fields sit back to back, three bytes and then a ushort, five bytes in all.
 */
using System.Runtime.InteropServices;

namespace JalvaRel.Server.Routes
{
    /// <summary>
    /// Информация о сохренном маршруте
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct stRouteInfo
    {
        public byte channelMode;
        public byte warning;
        public byte alarm;
        public ushort order;
    }
}
