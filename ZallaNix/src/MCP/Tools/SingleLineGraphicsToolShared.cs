/*
 * Three tool entry points list the graphic choices for a slot, list the types of one graphic, or
 * set a slot's graphic. Each one routes to one of three services by target: a family document when
 * neither panelId nor instanceId is given, a device instance when instanceId is given, and
 * otherwise a panel. Required strings such as slot and graphic are checked before dispatch, so a
 * missing one fails without touching Revit, and the document work itself runs inside
 * RevitDispatcher.RunAsync. The set tool wraps that work in a write scope and attaches the scope's
 * warnings to object results.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.FamilyEdit;
using ZallaNix.MCP.InstanceEdit;
using ZallaNix.MCP.PanelEdit;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class SingleLineGraphicsToolShared
    {
        /// <summary>
        /// Looks up panelId and throws NotFound with kind NotFound when no element exists, or with
        /// kind NotAPanel when the element is not a family instance that
        /// DistributionEquipment.IsPanel accepts.
        /// </summary>
        public static FamilyInstance ResolvePanel(Document doc, long panelId)
        {
            var el = doc.GetElement(panelId.MakeElementId());
            if (el == null)
                throw new McpException(McpErrorCodes.NotFound, $"panelId {panelId} not found.", new JObject { ["kind"] = "NotFound" });
            var fi = el as FamilyInstance;
            if (fi == null || !DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrorCodes.NotFound,
                    $"panelId {panelId} ('{el.Name}') is not a panel / distribution equipment managed by {McpServerHost.Product}.",
                    new JObject { ["kind"] = "NotAPanel" });
            return fi;
        }

        /// <summary>
        /// Resolves instanceId through DMUtil.GetFamilyInstanceFromElement, so the id may name an
        /// element that the helper maps to a family instance rather than the instance itself.
        /// </summary>
        public static FamilyInstance ResolveDevice(Document doc, long instanceId)
        {
            var el = doc.GetElement(instanceId.MakeElementId());
            if (el == null)
                throw new McpException(McpErrorCodes.NotFound, $"instanceId {instanceId} not found.", new JObject { ["kind"] = "NotFound" });
            var fi = DMUtil.GetFamilyInstanceFromElement(el);
            if (fi == null)
                throw new McpException(McpErrorCodes.NotFound, $"instanceId {instanceId} ('{el.Name}') is not a family instance.",
                    new JObject { ["kind"] = "NotAFamilyInstance" });
            // Panels are rejected here and the error data carries their id under panelId, so a
            // panel always goes through the panel services rather than the device services.
            if (DistributionEquipment.IsPanel(fi))
                throw new McpException(McpErrorCodes.NotFound,
                    $"instanceId {instanceId} ('{el.Name}') is a panel; pass it as panelId instead.",
                    new JObject { ["kind"] = "UsePanelId", ["panelId"] = fi.Id.GetIdValue() });
            return fi;
        }

        /// <summary>
        /// Returns null when args is null, when the key is absent, or when its value is null.
        /// </summary>
        public static long? Id(JObject args, string key)
            => args?.Value<long?>(key);

        /// <summary>
        /// True only when both ids are missing; the tools then act on a family document chosen by
        /// DocumentTarget.ResolveFamilyDocument instead of a project element.
        /// </summary>
        public static bool IsFamilyTarget(JObject args)
            => Id(args, "panelId") == null && Id(args, "instanceId") == null;
    }

    internal static class ListSingleLineGraphicsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            var panel = SingleLineGraphicsToolShared.Id(args, "panelId");
            var instance = SingleLineGraphicsToolShared.Id(args, "instanceId");
            var slot = args.Value<string>("slot")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "slot is required.", null);
            var type = args.Value<string>("familyType");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                if (SingleLineGraphicsToolShared.IsFamilyTarget(args))
                    return FamilyGraphicsService.ListGraphics(DocumentTarget.ResolveFamilyDocument(uiapp, args), type, slot);
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                // instanceId is checked before panelId, so a call passing both acts on the device
                // and ignores panelId.
                if (instance.HasValue)
                    return DeviceSingleLineGraphicsService.ListGraphics(uidoc,
                        SingleLineGraphicsToolShared.ResolveDevice(uidoc.Document, instance.Value), slot);
                // This point is reached only when instanceId is absent and the call is not a
                // family target, so panelId is known to have a value here.
                return SingleLineGraphicsService.ListGraphics(uidoc,
                    SingleLineGraphicsToolShared.ResolvePanel(uidoc.Document, panel.Value), slot);
            });
        }
    }

    internal static class ListSingleLineGraphicTypesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            var panel = SingleLineGraphicsToolShared.Id(args, "panelId");
            var instance = SingleLineGraphicsToolShared.Id(args, "instanceId");
            var slot = args.Value<string>("slot")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "slot is required.", null);
            // graphic is required here as well as slot, because the types listed belong to one
            // named graphic.
            var graphic = args.Value<string>("graphic")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "graphic is required.", null);
            var type = args.Value<string>("familyType");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                if (SingleLineGraphicsToolShared.IsFamilyTarget(args))
                    return FamilyGraphicsService.ListTypes(DocumentTarget.ResolveFamilyDocument(uiapp, args), type, slot, graphic);
                var uidoc = DocumentTarget.Resolve(uiapp, args);
                DocumentTarget.EnsureDmConfigured(uidoc);
                if (instance.HasValue)
                    return DeviceSingleLineGraphicsService.ListTypes(uidoc,
                        SingleLineGraphicsToolShared.ResolveDevice(uidoc.Document, instance.Value), slot, graphic);
                return SingleLineGraphicsService.ListTypes(uidoc,
                    SingleLineGraphicsToolShared.ResolvePanel(uidoc.Document, panel.Value), slot, graphic);
            });
        }
    }

    internal static class SetSingleLineGraphicsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            var panel = SingleLineGraphicsToolShared.Id(args, "panelId");
            var instance = SingleLineGraphicsToolShared.Id(args, "instanceId");
            var slot = args.Value<string>("slot")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "slot is required.", null);
            var graphic = args.Value<string>("graphic")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "graphic is required.", null);
            // type is the graphic type to apply, while familyType is passed only on the family
            // branch, where it selects the family type being edited.
            var type = args.Value<string>("type");
            var familyType = args.Value<string>("familyType");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                // All three set paths run inside one write scope, and the using block disposes it
                // even when a service or resolver throws.
                using (var write = new McpWriteScope(uiapp, 1))
                {
                    JToken result;
                    if (SingleLineGraphicsToolShared.IsFamilyTarget(args))
                        result = FamilyGraphicsService.Set(DocumentTarget.ResolveFamilyDocument(uiapp, args), familyType, slot, graphic, type);
                    else
                    {
                        var uidoc = DocumentTarget.Resolve(uiapp, args);
                        DocumentTarget.EnsureDmConfigured(uidoc);
                        if (instance.HasValue)
                            result = DeviceSingleLineGraphicsService.Set(uidoc,
                                SingleLineGraphicsToolShared.ResolveDevice(uidoc.Document, instance.Value), slot, graphic, type);
                        else
                            result = SingleLineGraphicsService.Set(uidoc,
                                SingleLineGraphicsToolShared.ResolvePanel(uidoc.Document, panel.Value), slot, graphic, type);
                    }
                    // Only JObject results receive the scope's warnings; a result of any other
                    // token shape is returned unchanged.
                    if (result is JObject obj) write.AttachWarnings(obj);
                    return result;
                }
            });
        }
    }
}
