using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.FamilyEdit
{
    /// <summary>The checks and field-engine options every family-type read and write shares.</summary>
    internal static class FamilyEditGate
    {
        public static readonly FieldEngineOptions Options = new FieldEngineOptions
        {
            TargetNoun = "family type",
            DescribeToolName = "describe_family_type",
        };

        /// <summary>Refuses a document that is not a family carrying DorleRa data.</summary>
        public static void GateCommon(Document famDoc)
        {
            if (famDoc == null || !famDoc.IsValidObject || !famDoc.IsFamilyDocument)
                throw new McpException(McpErrorCodes.InvalidParams, "This is not an open family document.",
                    new JObject { ["kind"] = "NotAFamilyDocument" });
            if (!DocumentTarget.IsDmFamily(famDoc))
                throw new McpException(McpErrorCodes.ParameterInvalidElementType, "'" + famDoc.Title + "' carries no DorleRa family data, so it has no DorleRa family-type fields.",
                    new JObject { ["kind"] = "NotADorleRaFamily" });
        }
    }
}
