/*
 * Runs five global-parameter actions (create, edit, delete, associate, dissociate) requested as
 * JSON arguments, and returns a JSON result. ExecuteAsync checks the action and the value/formula
 * conflict first. It then hands the rest to RevitDispatcher, which resolves the target document,
 * requires global parameters and switches to one handler. Create and Edit share Apply, which sets
 * reporting, then formula, then value, and uses ParseValue to turn the JSON value into a
 * ParameterValue that fits the parameter's type. Every handler changes the model inside
 * McpWriteScope.Write and then adds its own fields to the object Write returns; bad input surfaces
 * as McpException with InvalidParams, usually tagged with a "kind".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Global parameters: one named value in the model's Global Parameters table that element
    /// parameters can follow. Create, edit, delete a global parameter, then associate element
    /// parameters with it or dissociate them. Backed by
    /// GlobalParametersManager.IsUniqueName, GlobalParameter.Create/SetValue/SetFormula/IsValidFormula,
    /// Parameter.AssociateWithGlobalParameter/DissociateFromGlobalParameter/GetAssociatedGlobalParameter.
    /// </summary>
    internal static class EditGlobalParameterTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args becomes an empty object, so the action check below reports a missing
            // action rather than failing on null.
            args = args ?? new JObject();
            // The action is trimmed and lower-cased before matching, so " Create " is accepted as
            // "create".
            string action = (args.Value<string>("action") ?? "").Trim().ToLowerInvariant();
            if (!new[] { "create", "edit", "delete", "associate", "dissociate" }.Contains(action))
                throw new McpException(McpErrors.InvalidParams,
                    "action is required: create, edit, delete, associate or dissociate.");
            // Only a non-empty formula conflicts with value: value together with formula:"" passes
            // here, and Apply handles the formula before the value.
            if (args["value"] != null && args["formula"] != null &&
                !string.IsNullOrEmpty(args.Value<string>("formula")))
                throw new McpException(McpErrors.InvalidParams,
                    "Pass value OR formula, not both (a formula decides the value).");

            // The checks above need no model access; everything that reads or writes the document
            // runs inside the dispatcher callback.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                Document doc = target.Document;
                // Runs before the switch, so every action passes the same document requirement.
                ProjectSettingsShared.RequireGlobalParameters(doc);
                switch (action)
                {
                    case "create":
                        return Create(uiapp, doc, args);
                    case "edit":
                        return Edit(uiapp, doc, args);
                    case "delete":
                        return Delete(uiapp, doc, args);
                    // The default branch serves both associate and dissociate, because the action
                    // list at the top lets nothing else through.
                    default:
                        return Associate(uiapp, doc, args, associate: action == "associate");
                }
            });
        }

        /// <summary>
        /// New global parameter: name, dataType (a Forge spec -- length, number, yes-no, text...),
        /// value, optionally formula, optionally isReporting. A formula decides the value.
        /// </summary>
        private static JToken Create(Autodesk.Revit.UI.UIApplication uiapp, Document doc, JObject args)
        {
            // The name is trimmed, so a blank name fails here and the uniqueness check sees the
            // trimmed text.
            string name = (args.Value<string>("name") ?? "").Trim();
            if (name.Length == 0)
                throw new McpException(McpErrors.InvalidParams, "create needs name.");
            // The duplicate check runs before the write scope opens, so a taken name fails without
            // starting a write.
            if (!GlobalParametersManager.IsUniqueName(doc, name))
                throw new McpException(McpErrors.InvalidParams,
                    "A global parameter named '" + name + "' already exists; use action 'edit'.",
                    new JObject { ["kind"] = "NameInUse" });
            // The throw expression makes a missing dataType fail before the spec lookup.
            string dataType = args.Value<string>("dataType") ??
                throw new McpException(McpErrors.InvalidParams,
                    "create needs dataType (e.g. Length, Number, Integer, YesNo, Text, Material, Angle, Area).");
            // The user's text is resolved against every spec from SpecUtils.GetAllSpecs;
            // "dataType" names the argument for error messages.
            ForgeTypeId spec = ProjectSettingsShared.ResolveSpec(dataType,
                SpecUtils.GetAllSpecs(), "dataType");

            // The lambda fills created and row itself, because Write returns its own result object
            // and not the lambda's.
            GlobalParameter created = null;
            JObject row = null;
            JObject res = McpWriteScope.Write(uiapp, doc, "Create global parameter", () =>
            {
                try
                {
                    // Revit's ArgumentException for a spec it cannot use is rewrapped as a
                    // BadDataType error; other exceptions are not caught here.
                    created = GlobalParameter.Create(doc, name, spec);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                {
                    throw new McpException(McpErrors.InvalidParams,
                        "Revit cannot make a global parameter of type " + ProjectSettingsShared.SpecName(spec) +
                        ": " + ex.Message, new JObject { ["kind"] = "BadDataType" });
                }
                // Apply runs inside the same write as the creation, so reporting, formula and
                // value errors are thrown from within this write.
                Apply(doc, created, args);
                // Regenerating before reading the row lets the row show values as the new settings
                // leave them.
                doc.Regenerate();
                row = ProjectSettingsShared.GlobalRow(doc, created);
                return new JObject();
            });
            // The fields are added to the object Write returned, alongside anything it already
            // holds.
            res["created"] = true;
            res["globalParameter"] = row;
            return res;
        }

        /// <summary>Rename, change value / formula / reporting on an existing global parameter.</summary>
        private static JToken Edit(Autodesk.Revit.UI.UIApplication uiapp, Document doc, JObject args)
        {
            GlobalParameter gp = ProjectSettingsShared.FindGlobal(doc, args);
            // This snapshot is taken before the write, so the response can show the parameter
            // before and after the change.
            JObject before = ProjectSettingsShared.GlobalRow(doc, gp);

            // A null newName skips both the uniqueness check and the rename, and so does a newName
            // equal to the current name.
            string newName = args.Value<string>("newName")?.Trim();
            if (newName != null && newName != gp.Name && !GlobalParametersManager.IsUniqueName(doc, newName))
                throw new McpException(McpErrors.InvalidParams,
                    "A global parameter named '" + newName + "' already exists.",
                    new JObject { ["kind"] = "NameInUse" });

            JObject after = null;
            JObject res = McpWriteScope.Write(uiapp, doc, "Edit global parameter", () =>
            {
                // The rename happens only for a non-empty name that differs from the current one.
                if (!string.IsNullOrEmpty(newName) && newName != gp.Name) gp.Name = newName;
                Apply(doc, gp, args);
                doc.Regenerate();
                after = ProjectSettingsShared.GlobalRow(doc, gp);
                return new JObject();
            });
            res["before"] = before;
            res["after"] = after;
            return res;
        }

        /// <summary>
        /// The value/formula/reporting part of create and edit. A formula and a value do not mix
        /// (a formula decides the value); Revit checks a formula is legal before taking it.
        /// </summary>
        private static void Apply(Document doc, GlobalParameter gp, JObject args)
        {
            // Reporting is handled first, so a call that turns reporting on and also passes a
            // value gets the value refused by the reporting check below.
            if (args["isReporting"] != null)
            {
                bool reporting = args.Value<bool>("isReporting");
                // An unchanged setting is a no-op, so restating the current isReporting never
                // reaches the type check.
                if (reporting != gp.IsReporting)
                {
                    // Only switching reporting on needs the type check; switching it off is
                    // applied directly.
                    if (reporting && !gp.HasValidTypeForReporting())
                        throw new McpException(McpErrors.InvalidParams,
                            "'" + gp.Name + "' cannot be a reporting parameter: its type is not one " +
                            "Revit reports (length, angle, area and the like).",
                            new JObject { ["kind"] = "CannotReport" });
                    gp.IsReporting = reporting;
                }
            }
            // The key's presence triggers this step: formula "" skips validation and goes straight
            // to SetFormula.
            if (args["formula"] != null)
            {
                // A JSON null formula is treated as "".
                string formula = args.Value<string>("formula") ?? "";
                if (formula.Length > 0 && !gp.IsValidFormula(formula))
                    throw new McpException(McpErrors.InvalidParams,
                        "'" + formula + "' is not a valid formula for '" + gp.Name +
                        "' (formulas use other global parameters' names; a circular reference is refused).",
                        new JObject { ["kind"] = "BadFormula" });
                gp.SetFormula(formula);
            }
            if (args["value"] != null)
            {
                // A reporting parameter gets its value from the dimension it labels, so an
                // explicit value is refused.
                if (gp.IsReporting)
                    throw new McpException(McpErrors.InvalidParams,
                        "'" + gp.Name + "' is a reporting parameter: its value comes from the dimension " +
                        "it labels.", new JObject { ["kind"] = "ReportingValue" });
                // This check runs after the formula step, so a formula set or cleared in the same
                // call decides whether a value is accepted.
                if (!string.IsNullOrEmpty(gp.GetFormula()))
                    throw new McpException(McpErrors.InvalidParams,
                        "'" + gp.Name + "' has a formula (" + gp.GetFormula() +
                        "); clear it with formula:\"\" first.",
                        new JObject { ["kind"] = "HasFormula" });
                gp.SetValue(ParseValue(doc, gp, args["value"]));
            }
        }

        /// <summary>
        /// A yes/no is 1/0, an integer or text as given, an element's value is its id,
        /// a measurable value is read as a quantity in the document's units.
        /// </summary>
        private static ParameterValue ParseValue(Document doc, GlobalParameter gp, JToken tok)
        {
            // The spec identifies yes/no; for the other types, the runtime class of the current
            // value picks the parsing path.
            ForgeTypeId type = ProjectSettingsShared.DataType(gp);
            string text = ProjectSettingsShared.ValueText(tok).Trim();
            // cur is used only for its runtime type, to choose how the text is parsed.
            ParameterValue cur = gp.GetValue();

            // Yes/no is tested before the switch because its value is an IntegerParameterValue and
            // would otherwise parse as a plain integer.
            if (SpecTypeId.Boolean.YesNo.Equals(type))
            {
                // YesNo returns null for text it does not accept, which is refused here; an
                // accepted answer is stored as 1 or 0.
                bool? yes = ProjectSettingsShared.YesNo(text);
                if (yes == null)
                    throw new McpException(McpErrors.InvalidParams,
                        "'" + gp.Name + "' is yes/no; '" + text + "' is neither.",
                        new JObject { ["kind"] = "BadValue" });
                return new IntegerParameterValue(yes.Value ? 1 : 0);
            }
            switch (cur)
            {
                case IntegerParameterValue _:
                    int asInt;
                    // The text is parsed with the invariant culture as a plain integer: "12" gives
                    // 12, while "12.5" or "1,000" fail.
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out asInt))
                        throw new McpException(McpErrors.InvalidParams,
                            "'" + gp.Name + "' is an integer; '" + text + "' is not.",
                            new JObject { ["kind"] = "BadValue" });
                    return new IntegerParameterValue(asInt);
                case StringParameterValue _:
                    // Text values are stored as given, after trimming.
                    return new StringParameterValue(text);
                case ElementIdParameterValue _:
                    // an element: its id
                    long id;
                    // The id is read as a long and turned into an ElementId with MakeElementId, so
                    // "abc" or "1.5" fail.
                    if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        throw new McpException(McpErrors.InvalidParams,
                            "'" + gp.Name + "' holds an element (e.g. a material); pass its id.",
                            new JObject { ["kind"] = "BadValue" });
                    return new ElementIdParameterValue(id.MakeElementId());
                default:
                    // Length, Area, Angle, Volume: a number, or a length string ("9 in")
                    if (UnitUtils.IsMeasurableSpec(type))
                    {
                        string unit;
                        return new DoubleParameterValue(
                            McpUnits.ParseQuantity(doc, type, text, "'" + gp.Name + "'", out unit));
                    }
                    // Other numbers are parsed with the invariant culture, so "2.5" is accepted
                    // and "2,5" fails.
                    double d;
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        throw new McpException(McpErrors.InvalidParams,
                            "'" + gp.Name + "' is a number; '" + text + "' is not.",
                            new JObject { ["kind"] = "BadValue" });
                    return new DoubleParameterValue(d);
            }
        }

        /// <summary>
        /// Delete the global parameter. The elements it drove keep their current values.
        /// </summary>
        private static JToken Delete(Autodesk.Revit.UI.UIApplication uiapp, Document doc, JObject args)
        {
            // The row is read before deletion, because the parameter can no longer be read once it
            // is deleted.
            GlobalParameter gp = ProjectSettingsShared.FindGlobal(doc, args);
            JObject row = ProjectSettingsShared.GlobalRow(doc, gp);
            JObject res = McpWriteScope.Write(uiapp, doc, "Delete global parameter", () =>
            {
                doc.Delete(gp.Id);
                return new JObject();
            });
            res["deleted"] = row;
            // The nullable cast gives null when the row has no affectedElementCount, and null > 0
            // is false, so no note is added.
            if ((int?)row["affectedElementCount"] > 0)
                res["note"] = "The elements it drove keep their current values, no longer linked.";
            return res;
        }

        /// <summary>
        /// Add or remove a driven element parameter on a global parameter, element by element,
        /// with Parameter.AssociateWithGlobalParameter / DissociateFromGlobalParameter.
        /// </summary>
        private static JToken Associate(Autodesk.Revit.UI.UIApplication uiapp, Document doc,
            JObject args, bool associate)
        {
            GlobalParameter gp = ProjectSettingsShared.FindGlobal(doc, args);
            // The id list and parameter name are checked before any write; an empty list or blank
            // name fails the whole call.
            List<long> ids = ArgParse.ReadIdList(args["elementIds"]);
            string param = args.Value<string>("parameter");
            if (ids.Count == 0 || string.IsNullOrWhiteSpace(param))
                throw new McpException(McpErrors.InvalidParams,
                    (associate ? "associate" : "dissociate") +
                    " needs elementIds and parameter (the element parameter the global parameter drives).");

            // Each element ends up in done or failed, and a failing element does not stop the loop
            // from handling the rest.
            JArray done = new JArray(), failed = new JArray();
            // Pair each element with the parameter that was linked or unlinked on it.
            List<Parameter> linked = new List<Parameter>();
            JObject res = McpWriteScope.Write(uiapp, doc, associate ? "Associate global parameter"
                : "Dissociate global parameter", () =>
            {
                foreach (long lid in ids)
                {
                    // An id with no element in this document is recorded as NotFound and skipped.
                    Element e = doc.GetElement(lid.MakeElementId());
                    if (e == null)
                    {
                        failed.Add(new JObject { ["elementId"] = lid, ["kind"] = "NotFound" });
                        continue;
                    }
                    // The parameter is looked up by the same name on every element; elements
                    // without it are recorded as ParameterNotFound.
                    Parameter p = ArgParse.ResolveParameterOnElement(e, param);
                    if (p == null)
                    {
                        failed.Add(new JObject
                        {
                            ["elementId"] = lid, ["kind"] = "ParameterNotFound",
                            ["error"] = "No parameter '" + param + "' on this element (get_element_data lists them)."
                        });
                        continue;
                    }
                    if (associate)
                    {
                        // The permission check comes first, so a refused link is recorded as
                        // CannotAssociate instead of throwing out of the write.
                        if (!p.CanBeAssociatedWithGlobalParameter(gp.Id))
                        {
                            failed.Add(new JObject
                            {
                                ["elementId"] = lid, ["kind"] = "CannotAssociate",
                                ["error"] = "Revit does not let '" + p.Definition.Name + "' follow '" + gp.Name +
                                    "' (the types must match, and the parameter must be an editable " +
                                    "instance or type parameter, not a formula-driven one)."
                            });
                            continue;
                        }
                        p.AssociateWithGlobalParameter(gp.Id);
                    }
                    else
                    {
                        // Only a parameter linked to this global parameter is unlinked; one linked
                        // to another global parameter, or to none, is recorded as NotAssociated.
                        if (p.GetAssociatedGlobalParameter() != gp.Id)
                        {
                            failed.Add(new JObject
                            {
                                ["elementId"] = lid, ["kind"] = "NotAssociated",
                                ["error"] = "'" + p.Definition.Name + "' does not follow '" + gp.Name + "'."
                            });
                            continue;
                        }
                        p.DissociateFromGlobalParameter();
                    }
                    // Successes are appended to done and linked together, so position i in each
                    // list refers to the same element.
                    done.Add(new JObject { ["elementId"] = lid, ["parameter"] = p.Definition.Name });
                    linked.Add(p);
                }
                // A single regenerate after the loop covers every element changed in it.
                doc.Regenerate();
                // read back the live values only now: after the regenerate they hold what the
                // global parameter drove. done and linked grow together, so the indices line up.
                for (int i = 0; i < linked.Count; i++)
                    ((JObject)done[i])["value"] = ProjectSettingsShared.ParamValue(doc, linked[i]);
                return new JObject();
            });
            // The result key follows the action, so callers read either "associated" or
            // "dissociated".
            res[associate ? "associated" : "dissociated"] = done;
            if (failed.Count > 0) res["failed"] = failed;
            // The row is read after the write, so it reflects the links this call added or
            // removed.
            res["globalParameter"] = ProjectSettingsShared.GlobalRow(doc, gp);
            return res;
        }
    }
}
