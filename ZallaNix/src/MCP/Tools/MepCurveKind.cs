/*
 * Holds a kind's noun and key, tool names, Revit Domain and a set of delegates over MEP curves,
 * connectors and element ids as plain public fields. Id and IdCap are the only derived members.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal sealed class MepCurveKind
    {
        public string Noun, Key;   // "duct", "ductwork"
        public string Id => Key ?? Noun;
        /// <summary>
        /// Id falls back to Noun when Key is null, and it must be non-empty here because the first
        /// character is indexed.
        /// </summary>
        public string IdCap => char.ToUpperInvariant(Id[0]) + Id.Substring(1);
        public string ListTool, ConnectTool;
        public Domain Domain;
        public Func<MEPCurve, MEPCurve, bool> SameSize;
        public Func<Document, MEPCurve, XYZ, MEPCurve> Break;
        public Func<MEPCurve, bool> PrefersTap;
        public Func<MEPCurve, JObject> Json;
        public Func<MEPCurve, bool> IsPlaceholder;
        // Two connectors in either order.
        public Func<Document, Connector, Connector, bool> PlaceholderElbow;
        public Func<Document, ElementId, ElementId, bool> PlaceholderTee;
    }
}
