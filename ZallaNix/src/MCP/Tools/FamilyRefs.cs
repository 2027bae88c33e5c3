/*
 * Converts between string tokens and Revit References for the dimension and constraint tools.
 * Resolve tries the token forms in a fixed order: a "stable:" prefix, then a numeric id with an
 * optional selector (handled per element kind by FromElement), then a unique reference-plane name.
 * InstanceReferences lists a nested instance's references by reference type; FromElement uses it
 * both to match a selector and to list valid tokens in its error messages. Describe goes the other
 * way, producing an id-based token where it can find one and falling back to "stable:" plus the
 * stable representation. Every failure is raised as InvalidParams with kind "BadReference".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Reference tokens for the dimension and constraint tools: resolves a
    /// token to a Revit reference, lists the named references of a nested
    /// instance, and describes a reference back as a token.
    /// </summary>
    internal static class FamilyRefs
    {
        /// <summary>A reference the researcher can address by name.</summary>
        public struct NamedRef
        {
            /// <summary>The reference's name, or its reference type when it has none.</summary>
            public string Name;
            /// <summary>
            /// Type is the FamilyInstanceReferenceType name as text, and Ref is the Revit reference
            /// it names.
            /// </summary>
            public string Type;
            public Reference Ref;
        }

        // a (plane) id, or a line/instance id followed by :selector
        private static readonly Regex IdForm = new Regex(
            @"^(\d+)(?::(.+))?$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Resolves a reference token. Forms: a stable-reference string
        /// ("stable:…"); "&lt;id&gt;" (a reference plane, or a line whole);
        /// "&lt;id&gt;:start" or "&lt;id&gt;:end" (a line's ends);
        /// "&lt;id&gt;:&lt;name&gt;" (a named reference of a nested instance);
        /// a bare name for a reference plane.
        /// </summary>
        public static Reference Resolve(Document doc, string token, string argName)
        {
            // Blank tokens are rejected. The token is then trimmed, so " 12:start " is read as
            // "12:start".
            if (string.IsNullOrWhiteSpace(token))
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{argName} is empty; pass a reference token (see describe_family_graphics).",
                    new JObject { ["kind"] = "BadReference" });
            token = token.Trim();
            // The prefix match is case-sensitive. The seven prefix characters are stripped and the
            // rest is parsed, and a null result and an exception both end in the same error.
            if (token.StartsWith("stable:", StringComparison.Ordinal))
            {
                try
                {
                    var r = Reference.ParseFromStableRepresentation(doc, token.Substring(7));
                    if (r != null) return r;
                }
                catch { }
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{argName} '{token}' is not a valid stable reference in '{doc.Title}'.",
                    new JObject { ["kind"] = "BadReference" });
            }

            // For example, "123" gives id 123 and no selector, and "123:start" gives selector
            // "start". "123:" does not match, because the selector needs at least one character,
            // so it falls through to the plane-name lookup. Because the id form is tried first, a
            // plane whose name is only digits is read as an id.
            var m = IdForm.Match(token);
            if (m.Success)
            {
                var id = long.Parse(m.Groups[1].Value);
                var sub = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;
                var e = doc.GetElement(id.MakeElementId());
                if (e == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{argName} '{token}': no element {id} in '{doc.Title}'.",
                        new JObject { ["kind"] = "BadReference" });
                return FromElement(e, sub, token, argName);
            }

            // Names are compared without regard to case. One match returns that plane's reference,
            // several matches list their ids, and no match lists the accepted token forms.
            var byName = new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane))
                .Cast<ReferencePlane>()
                .Where(p => string.Equals(p.Name, token, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1) return byName[0].GetReference();
            if (byName.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"{argName} '{token}' names {byName.Count} reference planes ({string.Join(", ", byName.Select(p => p.Id.GetIdValue()))}); pass the id instead.",
                    new JObject { ["kind"] = "BadReference" });
            throw new McpException(McpErrorCodes.InvalidParams,
                $"{argName} '{token}' is not an element id and no reference plane has that name. " +
                "Tokens: \"123\" (plane or line), \"123:start\" / \"123:end\" (line end), " +
                "\"123:<reference name>\" (nested instance), a plane name, or \"stable:…\". " +
                "describe_family_graphics lists them.",
                new JObject { ["kind"] = "BadReference" });
        }

        private static Reference FromElement(Element e, string sub, string token, string argName)
        {
            var id = e.Id.GetIdValue();
            switch (e)
            {
                // A reference plane has a single reference, so any selector is refused.
                case ReferencePlane p:
                    if (sub != null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{argName} '{token}': {id} is a reference plane, which has only the one reference — pass \"{id}\".",
                            new JObject { ["kind"] = "BadReference" });
                    return p.GetReference();

                // With no selector the whole curve's reference is returned. "start" or "end", in
                // any case, gives endpoint reference 0 or 1.
                case CurveElement c:
                    var curve = c.GeometryCurve;
                    if (sub == null)
                        return curve.Reference;
                    if (sub.Equals("start", StringComparison.OrdinalIgnoreCase))
                        return curve.GetEndPointReference(0);
                    if (sub.Equals("end", StringComparison.OrdinalIgnoreCase))
                        return curve.GetEndPointReference(1);
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{argName} '{token}': a line takes \"{id}\", \"{id}:start\" or \"{id}:end\".",
                        new JObject { ["kind"] = "BadReference" });

                case FamilyInstance fi:
                    // The list is built before the selector is checked, so the error below can
                    // list what the instance exposes.
                    var refs = InstanceReferences(fi);
                    if (sub != null)
                    {
                        Reference exact = null;
                        // The exact name is tried first. If that fails, the selector is matched
                        // without regard to case against each listed reference's name or type
                        // name, so "45:left" can match a reference whose name or type is "Left".
                        try { exact = fi.GetReferenceByName(sub); }
                        catch { }
                        if (exact != null) return exact;
                        var byName = refs.FirstOrDefault(n =>
                            string.Equals(n.Name, sub, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n.Type, sub, StringComparison.OrdinalIgnoreCase));
                        // NamedRef is a struct, so FirstOrDefault returns a default value with a
                        // null Ref when nothing matches.
                        if (byName.Ref != null) return byName.Ref;
                    }
                    // This is reached when there is no selector or no match. The message lists the
                    // "id:name" tokens available, or explains that the instance exposes no
                    // references.
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{argName} '{token}': nested instance {id} ({FamilyAndType(fi)}) " +
                        (sub == null ? "needs a reference name after the id" : $"has no reference '{sub}'") +
                        (refs.Count == 0
                            ? ". It exposes NO references: in the nested family, set Is Reference on the reference planes to dimension or lock to"
                            : $". It has: {string.Join(", ", refs.Select(n => $"\"{id}:{n.Name}\""))}") + ".",
                        new JObject { ["kind"] = "BadReference" });

                // Any other element kind can only be addressed by a stable token.
                default:
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"{argName} '{token}': element {id} is a {e.GetType().Name}; only reference " +
                        "planes, lines and nested instances are named by id " +
                        "(use a \"stable:…\" token from describe_family_graphics for anything else).",
                        new JObject { ["kind"] = "BadReference" });
            }
        }

        /// <summary>
        /// The named references of a nested instance, one per name: every
        /// reference of each reference type, named by GetReferenceName or,
        /// failing that, by its type.
        /// </summary>
        public static List<NamedRef> InstanceReferences(FamilyInstance fi)
        {
            // Every reference type except NotAReference is queried, and a type whose GetReferences
            // throws or returns null is skipped. Names are deduplicated by exact, case-sensitive
            // comparison, so the first reference under each name wins. Unnamed references take
            // their type's name, so three unnamed references of type Left collapse into one entry
            // named "Left".
            var found = new List<NamedRef>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (FamilyInstanceReferenceType t in Enum.GetValues(typeof(FamilyInstanceReferenceType)))
            {
                if (t == FamilyInstanceReferenceType.NotAReference) continue;
                IList<Reference> refs = null;
                try { refs = fi.GetReferences(t); } catch { }
                if (refs == null) continue;
                foreach (var r in refs)
                {
                    string name = null;
                    try { name = fi.GetReferenceName(r); } catch { }
                    if (string.IsNullOrEmpty(name)) name = t.ToString();
                    if (!seen.Add(name)) continue;
                    found.Add(new NamedRef { Name = name, Type = t.ToString(), Ref = r });
                }
            }
            return found;
        }

        /// <summary>A reference as a token plus what it sits on: {ref, elementId, is}.</summary>
        public static JObject Describe(Document doc, Reference r)
        {
            // Both lookups are guarded. A missing host gives hostId 0 and the default "unknown"
            // kind.
            string stable = null;
            try { stable = r.ConvertToStableRepresentation(doc); } catch { }
            Element host = null;
            try { host = doc.GetElement(r.ElementId); } catch { }
            var hostId = host != null ? host.Id.GetIdValue() : 0L;

            string token = null, kind = null;
            switch (host)
            {
                case ReferencePlane p:
                    token = hostId.ToString();
                    kind = $"plane '{p.Name}'";
                    break;
                case CurveElement c:
                    var curve = c.GeometryCurve;
                    // A curve's reference is identified by comparing stable representations with
                    // the whole curve and then each end. If none matches, the token stays null, so
                    // the stable fallback below applies.
                    if (Same(doc, curve.Reference, stable)) { token = hostId.ToString(); kind = "line"; }
                    else if (Same(doc, curve.GetEndPointReference(0), stable)) { token = $"{hostId}:start"; kind = "line start"; }
                    else if (Same(doc, curve.GetEndPointReference(1), stable)) { token = $"{hostId}:end"; kind = "line end"; }
                    else kind = "line (other)";
                    break;
                case FamilyInstance fi:
                    string referenceName = null;
                    try { referenceName = fi.GetReferenceName(r); } catch { }
                    // An id-based token is produced only when the instance reports a name for this
                    // reference.
                    if (!string.IsNullOrEmpty(referenceName)) token = $"{hostId}:{referenceName}";
                    kind = FamilyAndType(fi) + (string.IsNullOrEmpty(referenceName) ? "" : $" '{referenceName}'");
                    break;
                default:
                    // For other hosts the kind is the runtime type name, plus the category name in
                    // parentheses when there is one.
                    kind = host == null ? "unknown" : $"{host.GetType().Name}" +
                                                      (host.Category != null ? $" ({host.Category.Name})" : "");
                    break;
            }

            // When no id-based token was found, the stable form is used. If that conversion also
            // failed, ref is null.
            if (token == null) token = stable != null ? "stable:" + stable : null;
            return new JObject { ["ref"] = token, ["elementId"] = hostId, ["is"] = kind };
        }

        private static bool Same(Document doc, Reference a, string stable)
        {
            // References are compared by their stable representation strings. A null on either
            // side, or a failed conversion, counts as different.
            if (a == null || stable == null) return false;
            try { return a.ConvertToStableRepresentation(doc) == stable; }
            catch { return false; }
        }

        public static string FamilyAndType(FamilyInstance fi)
        {
            // Produces a "Family: Type" label for messages, or "instance" if reading the symbol
            // throws.
            try { return fi.Symbol?.Family?.Name + ": " + fi.Symbol?.Name; }
            catch { return "instance"; }
        }
    }
}
