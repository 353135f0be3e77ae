/*
 * Extension helpers that search the object tree for signals and devices, starting either from a
 * given set of root objects or from an IDataSourceAdapter, which is asked for its roots on each
 * call. Searches run in root order and return the first match, or null when nothing matches.
 */
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the signals under a GeoObject, a Device or a DeviceGroup, or the signal itself
        /// as a one-element array. Any other type gives null, not an empty sequence.
        /// </summary>
        public static IEnumerable<Signal> GetSignals(this IDbObject source)
        {
            IEnumerable<Signal> signals = null;
            
            if (source is GeoObject g)
            {
                // For a GeoObject this covers every device in its subtree, flattening each
                // device's children.
                signals = g.GetInternalDevices().SelectMany(i => i.Children).SelectMany(i => i.GetAllSignals());
            }
            else if (source is Device d)
            {
                signals = d.Children.SelectMany(c => c.GetAllSignals());
            }
            else if (source is DeviceGroup gr)
            {
                signals = gr.GetAllSignals();
            }
            else  if (source is Signal s)
            {
                return new[] { s };
            }
            return signals;
        }

        /// <summary>
        /// Searches each root depth-first in turn; the first root that contains the id wins.
        /// </summary>
        public static GeoObject GetById(this IEnumerable<GeoObject> objects, long id)
        {
            foreach (var o in objects)
            {
                var fo = o.GetById(id);
                if (fo != null)
                    return fo;
            }
            return null;
        }
        public static Signal GetSignalById(this IEnumerable<GeoObject> objects, long id)
        {
            foreach (var o in objects)
            {
                var signal = o.GetInternalDevices().SelectMany(d => d.GetSignals()).FirstOrDefault(i => i.Id == id);
                if (signal != null)
                    return signal;
            }
            return null;
        }
        public static Device LocateDevice(this IEnumerable<GeoObject> root, long deviceUniqueId)
        {
            return root.SelectMany(o => o.GetInternalDevices()).FirstOrDefault(d => d.DeviceUniqueNumber == deviceUniqueId);
        }
        public static Device GetDeviceById(this IEnumerable<GeoObject> objects, long id)
        {
            return objects.SelectMany(o => o.GetInternalDevices()).FirstOrDefault(d => d.Id == id);
        }

        /// <summary>
        /// A null identifier gives null without touching the adapter.
        /// </summary>
        public static Signal LocateSignal(this IDataSourceAdapter Adapter, ISignalIdentifier value)
        {
            if (value != null)
                return LocateSignal(Adapter, value.DeviceUniqueNumber, value.Address);
            return null;
        }
        /// <summary>
        /// Reloads the root objects on every call. A null adapter, or any exception while walking
        /// the tree, gives null.
        /// </summary>
        public static Device LocateDevice(this IDataSourceAdapter Adapter, long deviveUniqueId)
        {
            try
            {
                if (Adapter != null)
                {
                    var r = Adapter.GetRootObjects();
                    return r.SelectMany(o => o.GetInternalDevices()).FirstOrDefault(d => d.DeviceUniqueNumber == deviveUniqueId);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Several devices may share the unique number. Their signals are scanned in tree order and
        /// the first one with the address is returned; errors give null.
        /// </summary>
        public static Signal LocateSignal(this IDataSourceAdapter Adapter, long deviveUniqueId, int address)
        {
            try
            {
                if (Adapter != null)
                {
                    var r = Adapter.GetRootObjects();
                    var signal = r.SelectMany(o => o.GetInternalDevices()).Where(d => d.DeviceUniqueNumber == deviveUniqueId)
                        .SelectMany(d => d.Children).SelectMany(g => g.GetAllSignals()).FirstOrDefault(s => s.Address == address);
                    return signal;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
