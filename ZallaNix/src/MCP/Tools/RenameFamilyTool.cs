using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
	/// <summary>
	/// MCP tool <c>rename_family</c>: renames a family loaded in a project, addressed by
	/// <c>familyId</c> (a family or one of its types) or by <c>familyName</c>.
	/// </summary>
	/// <remarks>
	/// <para>This renames the family LOADED in the project, not any .rfa on disk. Loading the .rfa
	/// again from disk adds a second family under the old name.</para>
	/// <para>Refused when another family in the document already has the new name (compared
	/// case-insensitively). Annotation and detail-component families get a warning in the result,
	/// because such a family may be referenced by name.</para>
	/// <para>The write runs in an exclusive scope (<see cref="McpWriteScope" />).</para>
	/// </remarks>
	internal static class RenameFamilyTool
	{
		public static Task<JToken> ExecuteAsync(JObject args)
		{
			if (args == null)
			{
				throw new McpException(McpErrors.InvalidParams, "request is required.");
			}
			// args.Value<long?> yields null both when familyId is absent and when it is JSON null,
			// so either counts as "not given".
			long? familyIdArg = args.Value<long?>("familyId");
			string familyNameArg = args.Value<string>("familyName");
			// A whitespace-only familyName counts as absent, so it cannot combine with familyId to
			// trip the "not both" check.
			bool byName = !string.IsNullOrWhiteSpace(familyNameArg);

			if (!familyIdArg.HasValue && !byName)
			{
				throw new McpException(
					McpErrors.InvalidParams,
					"Identify the family to rename: pass familyId or familyName.");
			}
			if (familyIdArg.HasValue && byName)
			{
				throw new McpException(
					McpErrors.InvalidParams,
					"Identify the family with EITHER familyId OR familyName, not both.");
			}
			// The new name, validated with the shared rule.
			string newName = ProjectRenameCommon.ValidateNewName(args);

			return RevitDispatcher.RunAsync<JToken>(uiapp =>
			{
				Document doc = ProjectRenameCommon.ResolveProject(
					uiapp,
					args,
					"manage_families ops close / open_from_disk on a renamed .rfa (a family document takes its name from its file)");

				// The family, by id or by name in this one project.
				Family family;
				if (familyIdArg.HasValue)
				{
					Element element = doc.GetElement(familyIdArg.Value.MakeElementId());
					if (element == null)
					{
						throw new McpException(
							McpErrorCodes.NotFound,
							$"No element with id {familyIdArg.Value} in '{doc.Title}'.",
							new JObject { ["kind"] = "NotFound" });
					}
					// A FamilySymbol id resolves to its owning Family, so a type id and a family
					// id both select the same family.
					family = element as Family ?? ((element as FamilySymbol)?.Family);
					if (family == null)
					{
						// A row of the family's type table is its FamilySymbol, so addressing the
						// family by a type's id is a reasonable mistake. Say that, do not say "not found".
						throw new McpException(
							McpErrors.InvalidParams,
							$"Element {familyIdArg.Value} is not a family or a family type (it is a {element.GetType().Name}).",
							new JObject { ["kind"] = "NotAFamily" });
					}
				}
				else
				{
					// The lookup uses the trimmed name, but the not-found message echoes the
					// caller's text as given.
					family = LoadFamilyTool.FindFamilyByName(doc, familyNameArg.Trim());
					if (family == null)
					{
						throw new McpException(
							McpErrorCodes.NotFound,
							"No family named '" + familyNameArg + "' is loaded in '" + doc.Title + "'.",
							new JObject { ["kind"] = "NotFound" });
					}
				}

				string oldName = ProjectRenameCommon.SafeName(family);

				// The comparison is ordinal, so a case-only change such as "Panel" to "PANEL" is
				// not treated as unchanged and goes on to be written.
				if (string.Equals(oldName, newName, StringComparison.Ordinal))
				{
					JObject unchanged = base_projection(doc, family, oldName);
					unchanged["renamed"] = false;
					unchanged["unchanged"] = true;
					unchanged["types"] = ProjectRenameCommon.TypesJson(family);
					return unchanged;
				}

				// --- Collision check, before the write scope opens ---
				Family clash = new FilteredElementCollector(doc)
					.OfClass(typeof(Family))
					.Cast<Family>()
					.FirstOrDefault(f => f.Id != family.Id
						&& string.Equals(ProjectRenameCommon.SafeName(f), newName, StringComparison.OrdinalIgnoreCase));
				if (clash != null)
				{
					throw new McpException(
						McpErrors.InvalidParams,
						$"'{doc.Title}' already has a family named '{clash.Name}' (id {clash.Id.GetIdValue()}).",
						new JObject
						{
							["kind"] = "FamilyNameExists",
							["existingFamilyId"] = clash.Id.GetIdValue(),
						});
				}

				// --- Write ---
				JObject writeResult = McpWriteScope.Write(uiapp, doc, "Rename family (MCP)", () =>
				{
					// The collision check and this write run inside the same dispatched call, so
					// no other request on that dispatcher runs between them.
					family.Name = newName;
					return new JObject();
				});

				// --- Result ---
				JObject final = base_projection(doc, family, oldName);
				final["renamed"] = true;
				final["types"] = ProjectRenameCommon.TypesJson(family);
				final["note"] = "Renamed in the PROJECT: placed instances and DorleRa's settings follow (both reference the family by id). "
					+ "The .rfa on disk keeps its old name — loading it again from disk adds a SECOND family under the old name rather than updating this one.";

				bool isAnnotationCategory = false;
				try
				{
					Category category = family.FamilyCategory;
					// Detail components are a model category rather than an annotation one, so
					// they are matched by built-in category id.
					isAnnotationCategory = category != null
						&& (category.CategoryType == CategoryType.Annotation
							|| category.Id.GetIdValue() == (long)BuiltInCategory.OST_DetailComponents);
				}
				catch
				{
					// FamilyCategory is unavailable on the odd family.
				}
				if (isAnnotationCategory)
				{
					final["dorleRaWarning"] = "This is an annotation/detail family. If it is used as a DorleRa "
						+ "one-line or riser graphic (OCP, feeder ID, custom one-line symbol), DorleRa references it by NAME, "
						+ "so panels using it will no longer find it. Check with list_single_line_graphics and reassign, or rename it back.";
				}

				// Keys returned by the write scope are copied last, so they overwrite any result
				// key of the same name.
				foreach (JProperty property in writeResult.Properties())
				{
					final[property.Name] = property.Value;
				}
				return final;
			});
		}

		private static JObject base_projection(Document doc, Family family, string oldName)
		{
			JObject o = new JObject
			{
				["document"] = doc.Title,
				["familyId"] = family.Id.GetIdValue(),
				["familyName"] = ProjectRenameCommon.SafeName(family),
				["previousName"] = oldName
			};
			string category = null;
			// A family whose category cannot be read simply omits familyCategory from the result.
			try { category = family.FamilyCategory?.Name; } catch { }
			if (category != null) o["familyCategory"] = category;
			return o;
		}
	}
}
