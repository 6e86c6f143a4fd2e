/*
 * Control-area and control-zone grouping API, with three steps for each: obtain an existing
 * profile or zone id from a device, define one for a PAN, and add a device to it. Every call is
 * void and answers on its paired event.
 */
using System;

namespace ZigbeeIoLib
{
    public interface IGrouping
    {
        void ObtainControlAreaProfile(ZigBeeNode zigBeeNode);
        event EventHandler<ControlAreaProfileEventArgs> ControlAreaProfileObtained;

        void DefineControlAreaProfile(ulong extendedPanId);
        event EventHandler<ControlAreaProfileEventArgs> ControlAreaProfileDefined;

        void AddToControlArea(ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile);
        event EventHandler<ResultEventArgs> AddedToControlArea;

        void ObtainControlZoneId(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind);
        event EventHandler<ControlZoneIdEventArgs> ControlZoneIdObtained;

        void DefineControlZoneId(ulong extendedPanId);
        event EventHandler<ControlZoneIdEventArgs> ControlZoneIdDefined;

        void AddToControlZone(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, ushort controlZoneId);
        event EventHandler<ResultEventArgs> AddedToControlZone;  
    }
}
