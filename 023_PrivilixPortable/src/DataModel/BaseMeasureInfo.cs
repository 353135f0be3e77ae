/*
 * Plain data holder for a measurement's Route and RoutePoint strings, both settable and null until
 * assigned.
 */
using System.Xml.Serialization;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Location;
using JalvaRel.Server;
using JalvaRel.Server.Diagnostic;
using netExtensionLib.Xml;

namespace Privilix.Portable.DataModel {
    public class BaseMeasureInfo {
        public string Route { get; set; }
        public string RoutePoint { get; set; }
    }
}
