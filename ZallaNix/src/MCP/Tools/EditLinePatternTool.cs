/*
 * Creates or edits one line pattern from JSON arguments, on the Revit dispatcher. The segment list
 * is checked before any Revit work, so bad segments fail without touching the document. The
 * pattern is found by id, which must match exactly, or else by name. A name with no match becomes
 * a create, but only when segments were given. The rename clash check also runs before the write.
 * One write scope then applies the change, regenerates and snapshots the result, and the reply
 * carries the created flag, a before row for edits and the after row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Create or edit a model line pattern, found by id or by name, and optionally rename it.
    ///
    /// Segment lengths are in inches or millimetres; a dash or space takes its length, a dot takes
    /// none.
    /// </summary>
    internal static class EditLinePatternTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            args ??= new JObject();
            long? id = args.Value<long?>("linePatternId");
            string? name = args.Value<string>("name")?.Trim();
            string? newName = args.Value<string>("newName")?.Trim();
            // When both are given the id wins and the name is ignored; a name of only spaces trims
            // to empty and counts as missing.
            if (id is null && string.IsNullOrEmpty(name))
                throw new McpException(JsonRpc.InvalidParams,
                    "Pass linePatternId or name.");
            // A "segments" value that is not a JSON array reads as absent, so an edit then keeps
            // the existing segments.
            var segs = (args["segments"] as JArray) is { } a ? ReadSegments(a) : null;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                LinePatternElement? pat = null;
                if (id is not null)
                {
                    // An id that names no element or another kind of element is rejected outright;
                    // the lookup never falls back to the name.
                    if (doc.GetElement(id.Value.MakeElementId()) is not LinePatternElement found)
                        throw new McpException(JsonRpc.InvalidParams,
                            $"linePatternId {id.Value} is not a line pattern (got {AnnotationShared.Describe(doc, id.Value)}).",
                            new JObject { ["kind"] = "LinePatternNotFound" });
                    pat = found;
                }
                else
                    pat = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
                        .Cast<LinePatternElement>()
                        .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

                bool create = pat is null;
                // A create can only come from the name path, since the id path either finds a
                // pattern or throws.
                if (create && segs is null)
                    throw new McpException(JsonRpc.InvalidParams,
                        $"No line pattern named '{name}'; pass segments to create it.",
                        new JObject { ["kind"] = "LinePatternNotFound" });
                // The check is skipped when newName equals the current name exactly. Otherwise any
                // other pattern with that name, ignoring case, blocks the rename; the pattern
                // itself is excluded, so changing only the case of its own name passes. On create
                // pat is null, so every match counts.
                if (!string.IsNullOrEmpty(newName) &&
                    (pat is null || !string.Equals(newName, pat.Name, StringComparison.Ordinal)) &&
                    new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Any(p =>
                        string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase) && p.Id != pat?.Id))
                    throw new McpException(JsonRpc.InvalidParams,
                        $"A line pattern named '{newName}' already exists.",
                        new JObject { ["kind"] = "NameInUse" });

                // Snapshot taken outside the write, so it shows the pattern as it was.
                var before = create ? null : ProjectSettingsShared.LinePatternRow(pat!);
                JObject? after = null;

                JObject body = McpWriteScope.Write(uiapp, doc,
                    create ? "Create line pattern" : "Edit line pattern", () =>
                    {
                        if (create)
                        {
                            // newName, when given, wins over name as the created pattern's name.
                            var created = new LinePattern(string.IsNullOrEmpty(newName) ? name! : newName);
                            created.SetSegments(segs!);
                            pat = LinePatternElement.Create(doc, created);
                        }
                        else
                        {
                            LinePattern lp = pat!.GetLinePattern();
                            if (segs is not null) lp.SetSegments(segs);
                            if (!string.IsNullOrEmpty(newName)) lp.Name = newName;
                            // The edited copy only takes effect once it is written back to the
                            // element.
                            pat!.SetLinePattern(lp);
                            // The element name is also set when it still differs after the pattern
                            // is written back.
                            if (!string.IsNullOrEmpty(newName) && pat.Name != newName) pat.Name = newName;
                        }
                        // Regenerate first so the after row reads the updated element.
                        doc.Regenerate();
                        after = ProjectSettingsShared.LinePatternRow(pat!);
                        return new JObject();
                    });

                body["created"] = create;
                if (before is not null) body["before"] = before;
                body["after"] = after!;
                return body;
            });
        }

        // ───────────────────────────────────────── segments → the API
        private static List<LinePatternSegment> ReadSegments(JArray arr)
        {
            var segs = new List<LinePatternSegment>();
            for (int i = 0; i < arr.Count; i++)
            {
                var seg = arr[i] as JObject ??
                          throw new McpException(JsonRpc.InvalidParams,
                              $"segments[{i}] must be {{kind, lengthInches|lengthMm}}.");
                string kind = (seg.Value<string>("kind") ?? "").Trim().ToLowerInvariant();
                LinePatternSegmentType type = kind switch
                {
                    "dash" => LinePatternSegmentType.Dash,
                    "space" => LinePatternSegmentType.Space,
                    "dot" => LinePatternSegmentType.Dot,
                    _ => throw new McpException(JsonRpc.InvalidParams,
                        $"segments[{i}].kind '{kind}': use dash, space or dot.")
                };
                // For a dot the length is forced to 0, whatever was passed. "is not > 0" rejects a
                // missing, zero or negative length for a dash or space.
                double? len = ProjectSettingsShared.InchesOrMm(seg, "length");
                if (type == LinePatternSegmentType.Dot)
                    len = 0;
                else if (len is not > 0)
                    throw new McpException(JsonRpc.InvalidParams,
                        $"segments[{i}]: a {kind} needs lengthInches or lengthMm greater than 0 " +
                        "(its printed length on the sheet).");
                // Segments alternate: a dash or dot first, then a space.
                bool shouldBeSpace = (i % 2 == 1);
                // Odd indexes must be spaces and even ones must not be. So [dash, dash] fails at
                // index 1, and [space, …] fails at index 0.
                if (shouldBeSpace != (type == LinePatternSegmentType.Space))
                    throw new McpException(JsonRpc.InvalidParams,
                        $"segments[{i}] is a {kind}: a line pattern alternates a dash or dot with a " +
                        "space, starting with a dash or dot.");
                segs.Add(new LinePatternSegment(type, len!.Value));
            }
            // An empty array, or an odd count such as [dash, space, dash], passes the loop but
            // fails here. [dash 0.25in, space 0.125in, dot, space 0.125in] gives four segments,
            // the dot with length 0.
            if (segs.Count < 2 || segs.Count % 2 != 0)
                throw new McpException(JsonRpc.InvalidParams,
                    "segments: a line pattern needs pairs of (dash or dot, space) — at least one pair.");
            return segs;
        }
    }
}
