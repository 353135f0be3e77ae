/*
 * Declares signal-detail browser contracts that share a base reporting type-based mode and device
 * type, and whose Show methods each take different input.
 */
using System;
using System.Collections.Generic;

using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects.Selectors
{
    public interface ISignalDetailsBrowserBase
    {
        bool IsTypeBased { get; }
        string DeviceType { get; }
    }

    /// <summary>
    /// Inherits the context-based Show and adds an overload taking two device ids, a time and a
    /// save-time flag.
    /// </summary>
    public interface IIndependantRelationSignalDetailsBrowser : IIndependantSignalDetailsBrowser
    {
        void Show(object owner, uint deviceId, uint device1id, DateTime time, bool isSaveTime);
    }

    public interface IIndependantSignalDetailsBrowser : ISignalDetailsBrowserBase
    {
        void Show(object owner, SignalBrowserContext context);
    }

    public interface ISignalDetailsBrowser : ISignalDetailsBrowserBase
    {
        void Show(object owner, IEnumerable<RawDataItem> item);
    }
}
