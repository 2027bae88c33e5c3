using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.ConfigFunction;
using ZallaNix.UserFunction;
using ZallaNix.Utilities.CoreExtensions;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
	// list_documents — a read. The Revit documents open in this session.
	internal static class ListDocumentsTool
	{
		public static Task<JToken> ExecuteAsync()
			=> RevitDispatcher.RunAsync(uiapp => (JToken)new JObject { ["documents"] = DocumentTarget.ListDocuments(uiapp) });
	}

	// ===================================================================================================
	//  Families
	// ===================================================================================================

	// open_family_from_project — open a family loaded in a project (or in an open family document) for editing.
	// `DMUtil.EditFamilyWithoutWarnings(project, family)` opens the family's own document. The copy it opens is
	// the family's IN-MEMORY working copy, NOT the file on disk, and is marked as such (FamilyDocOrigin): it is
	// written out only by an explicit save, and to make it the version the project uses it is loaded back into
	// the project.
	// The family to edit is named by exactly one of: `familyId` (the Family element id), `symbolId` (any one of the
	// family's types), `familyName`. Editing the SHARED project family affects every instance using it.
	// A family that is not editable (a system family, an in-place family) is refused with a clear reason.
	internal static class OpenFamilyFromProjectTool
	{
		public static Task<JToken> ExecuteAsync(JObject args)
		{
			if (args is null)
				throw new McpException(MpErrorCode.InvalidParams, "request is required.");

			// A token that is present but JSON null counts as not given, so "familyId": null
			// alongside a familyName is not refused as two names.
			bool hasFamilyId = args["familyId"] is not null && args["familyId"]!.Type != JTokenType.Null;
			bool hasSymbolId = args["symbolId"] is not null && args["symbolId"]!.Type != JTokenType.Null;
			string? familyName = args.Value<string>("familyName");
			bool hasFamilyName = !string.IsNullOrWhiteSpace(familyName);

			// Exactly one selector must be named; zero and more than one are refused before any
			// Revit work is queued, so a bad request never reaches the dispatcher.
			int named = (hasFamilyId ? 1 : 0) + (hasSymbolId ? 1 : 0) + (hasFamilyName ? 1 : 0);
			if (named == 0)
				throw new McpException(MpErrorCode.InvalidParams,
					"Provide exactly one of familyId, symbolId, or familyName.");
			if (named > 1)
				throw new McpException(MpErrorCode.InvalidParams,
					"Provide only ONE of familyId, symbolId, or familyName.");

			return RevitDispatcher.RunAsync(uiapp =>
			{
				// With familyDocument named, the family to edit lives INSIDE that editor canvas: resolve that first.
				bool familyDocumentNamed = args["familyDocument"] is not null && args["familyDocument"]!.Type != JTokenType.Null;
				// A named familyDocument takes precedence over the document/project selection; the
				// family is then looked up among the families nested in that family document.
				Document project = familyDocumentNamed
					? DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument")
					: DocumentTarget.Resolve(uiapp, args).Document;

				// Resolve the things to open.
				Family? family;
				if (hasFamilyId)
				{
					long id = args.Value<long>("familyId");
					var element = project.GetElement(id.MakeElementId());
					if (element is not Family f)
					{
						throw new McpException(
							-32002,
							$"No Family with id {id} in '{project.Title}'.",
							new JObject { ["kind"] = "NotFound" });
					}
					family = f;
				}
				else if (hasSymbolId)
				{
					long symbolId = args.Value<long>("symbolId");
					var element = project.GetElement(symbolId.MakeElementId());
					if (element is not FamilySymbol symbol)
					{
						throw new McpException(
							-32002,
							$"No FamilySymbol (family type) with id {symbolId} in '{project.Title}'.",
							new JObject { ["kind"] = "NotFound" });
					}
					// Any type of the family resolves to its owning Family, so two symbols of one
					// family open the same family document.
					family = symbol.Family;
				}
				else
				{
					family = FindFamilyByName(project, familyName!);
					if (family is null)
					{
						throw new McpException(
							-32002,
							$"No family named '{familyName}' loaded in '{project.Title}'.",
							new JObject { ["kind"] = "NotFound" });
					}
				}

				// Kept as a last check: a symbol's Family or a name lookup can still yield null or
				// a stale element.
				if (family is null || !family.IsValidObject)
					throw new McpException(-32002, "Could not resolve the family to edit.",new JObject { ["kind"] = "NotFound" });
						
				// EditFamily throws on a non-editable family (a system family, an in-place family),
				// which would otherwise surface as a bare Revit error. Guard with a clear one.
				if (!family.IsEditable)
					throw new McpException(
						-32003,
						$"Family '{family.Name}' is not editable (a system family or in-place family).",
						new JObject { ["kind"] = "FamilyNotEditable" });

				// Opening the family document runs under the write scope.
				using var scope = new McpWriteScope(uiapp);
				// Everything from here on runs inside the write scope, so warnings and dialogs
				// raised by the open are captured for the error or result.
				Document? familyDoc = DMUtil.EditFamilyWithoutWarnings(project, family);
				if (familyDoc is null || !familyDoc.IsFamilyDocument)
				{
					throw new McpException(
						-32000,
						$"Revit did not open family '{family.Name}' for editing.",
						scope.WithIntercepted(new JObject { ["kind"] = "RevitReturnedNothing" }));
				}

				// Origin: this document is the IN-MEMORY family copy, not the .rfa file; the .rfa is touched
				// only by an explicit save.
				FamilyDocOrigin.MarkFromProject(familyDoc, family.Name);
				var result = DocumentTarget.DescribeFamilyDocument(familyDoc);
				result["openedFrom"] = familyDocumentNamed ? "family" : "project";
				// The source key differs by origin so the caller can tell a nested family from a
				// project family.
				result[familyDocumentNamed ? "sourceFamilyDocument" : "sourceProject"] = project.Title;

				scope.AttachWarnings(result);
				return result;
			});
		}
		internal static Family? FindFamilyByName(Document doc, string name) => LoadFamilyTool.FindFamilyByName(doc, name);
	}

	// open_family_from_disk — open a family .rfa for editing. With `activate` it goes through
	// UIApplication.OpenAndActivateDocument, the same route a user takes when they open a family from a
	// file, so the family opens as the active document; without it the file is opened in the background
	// with Application.OpenDocumentFile.
	//
	// A family document already open from THIS EXACT PATH (PathName, compared as full paths,
	// case-insensitive) is returned instead of opening the file again, reporting `alreadyOpen`, and is
	// brought to the foreground when `activate` is asked for. Family documents that are copies opened
	// from a project are not matched here.
	//
	// Whether the family actually became the active document is read back after the open, and the caller
	// is told whether it took.
	//
	// Failures:
	//   - A file that is not a family document is closed again before the error is reported; if it was
	//     brought to the front, the previously active document is activated first.
	//   - A document Revit will not close stays open and the error says so.
	internal static class OpenFamilyFromDiskTool
	{
		public static Task<JToken> ExecuteAsync(JObject args)
		{
			if (args is null)
				throw new McpException(MpErrorCode.InvalidParams, "request is required.");

			string? filePath = args.Value<string>("filePath");
			if (string.IsNullOrWhiteSpace(filePath))
				throw new McpException(MpErrorCode.InvalidParams, "filePath is required.");

			// A missing or JSON-null activate means false; only an explicit true brings the family
			// to the front.
			bool activate = args["activate"] is not null && args["activate"]!.Type != JTokenType.Null
				&& args.Value<bool>("activate");

			const string activeNote =
				"The family is open in a Revit window as the active document, so the user can see it. " +
				"While it is in front and a project is also open, a call that names neither `document` nor " +
				"`familyDocument` is refused (kind=DocumentRequired), so name the project in later project calls. " +
				"manage_families op close cannot close the active document: the user closes it in Revit, or another " +
				"document is made active first (revit_ui op activate_view).";

			return RevitDispatcher.RunAsync(uiapp =>
			{
				if (!System.IO.File.Exists(filePath))
					throw new McpException(MpErrorCode.InvalidParams, $"File not found: {filePath}");
				// UIApplication.OpenAndActivateDocument accepts any document type, so check the
				// extension ourselves: a project document passed here must not be opened as a family.
				if (!filePath.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
					throw new McpException(MpErrorCode.InvalidParams,
						"filePath must point to a .rfa family file.");

				// Normalize once, for the already-open comparison.
				filePath = AddFamilyImageTool.FullPathOrSelf(filePath);

				// Already open? Match PathName, not the family's Title.
				foreach (Document existing in uiapp.Application.Documents)
				{
					if (existing is not null && existing.IsValidObject
						&& existing.IsFamilyDocument
						&& !FamilyDocOrigin.IsFromProject(existing)
						&& !string.IsNullOrEmpty(existing.PathName)
						&& string.Equals(AddFamilyImageTool.FullPathOrSelf(existing.PathName), filePath, StringComparison.OrdinalIgnoreCase))
					{
						var alreadyOpen = DocumentTarget.DescribeFamilyDocument(existing);
						alreadyOpen["openedFrom"] = "disk";
						alreadyOpen["alreadyOpen"] = true;
						if (activate)
						{
							bool front = DocumentTarget.IsActiveDocument(uiapp, existing);
							string? forcedHow = null;
							if (!front)
							{
								try
								{
									using (new McpWriteScope(uiapp))
									{
										// OpenAndActivateDocument on a path already open brings
										// that document forward rather than opening a second one;
										// its result is read back rather than trusted.
										uiapp.OpenAndActivateDocument(existing.PathName);
									}
								}
								catch (Exception ex)
								{
									// A failed bring-to-front is not an error: the already-open
									// document is still returned, with the reason in the note.
									forcedHow = $"{ex.GetType().Name}: {ex.Message}";
								}
								// Whether it came forward is re-read, since the call can return
								// without activating.
								front = DocumentTarget.IsActiveDocument(uiapp, existing);
							}
							alreadyOpen["activated"] = front;
							alreadyOpen["note"] = front
								? activeNote
								: "The family was already open in the background and Revit did not bring it to the front"
									+ (forcedHow is null ? "" : $" ({forcedHow})")
									+ ". Close it (manage_families op close) and open it again with activate:true, or ask the "
									+ "user to open the file in Revit.";
						}
						return alreadyOpen;
					}
				}

				using var scope = new McpWriteScope(uiapp);
				Document? previouslyActive = null;
				// Captured before the open, because OpenAndActivateDocument changes the active
				// document and it is needed to restore it on refusal.
				try { previouslyActive = uiapp.ActiveUIDocument?.Document; } catch { /* none */ }

				Document? doc;
				try
				{
					// With activate the document comes from the UI document; a null there is
					// reported as RevitReturnedNothing below.
					doc = activate
						? uiapp.OpenAndActivateDocument(filePath)?.Document
						: uiapp.Application.OpenDocumentFile(filePath);
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException cancel)
				{
					// The open was canceled, e.g. by a dialog raised during it.
					throw new McpException(
						-32000,
						$"User canceled open of file '{filePath}': {cancel.Message}",
						scope.WithIntercepted(new JObject { ["kind"] = "OpenCanceled" }));
				}
				// Also raised on an rfa authored in a newer Revit.
				catch (Autodesk.Revit.Exceptions.CorruptModelException corrupt)
				{
					// Caught before the general ApplicationException so the newer-version hint is
					// given; the order of these catch clauses matters.
					throw new McpException(
						-32000,
						$"Cannot open '{filePath}': {corrupt.Message} " +
						"(the file may be authored in a newer Revit version than this session).",
						scope.WithIntercepted(new JObject { ["kind"] = "OpenFailed" }));
				}
				catch (Autodesk.Revit.Exceptions.ApplicationException appEx)
				{
					throw new McpException(
						-32000,
						$"Revit could not open '{filePath}': {appEx.Message}",
						scope.WithIntercepted(new JObject { ["kind"] = "OpenFailed" }));
				}

				if (doc is null)
					throw new McpException(
						-32000,
						$"Revit returned no document for '{filePath}'.",
						scope.WithIntercepted(new JObject { ["kind"] = "RevitReturnedNothing" }));

				// Contract: IsFamilyDocument.
				if (!doc.IsFamilyDocument)
				{
					// Restoring which document was active is part of refusing the request: OpenAndActivateDocument
					// can bring THIS document to the front even though it is not loadable as a family, and
					// leaving it there while we close it behind the caller would cost the project its active window.
					if (DocumentTarget.IsActiveDocument(uiapp, doc)
						&& previouslyActive is not null && previouslyActive.IsValidObject
						&& !previouslyActive.Equals(doc))
					{
						// Done before Close, since Revit may not close the active document; the
						// reopen result is ignored and the close still proceeds.
						DocumentTarget.TryActivateByReopen(uiapp, previouslyActive, out _); // best effort
					}

					// Close it, and do it before reading back whether Revit left it active.
					bool closed = false;
					string? closeProblem = null;
					// Close(false) discards any changes; a false result or a throw both leave the
					// document open and are reported as leftOpen.
					try { closed = doc.Close(false); }
					catch (Exception ex) { closeProblem = ex.Message; }

					var refusal = new JObject { ["kind"] = "NotAFamilyDocument" };
					string leftOpen = "";
					if (!closed)
					{
						refusal["leftOpen"] = true;
						leftOpen = " Revit would not close it again" + (closeProblem is null ? "" : $" ({closeProblem})")
							+ ", so it is still open"
							+ (DocumentTarget.IsActiveDocument(uiapp, doc) ? " as the ACTIVE document" : "")
							+ ": ask the user to close it in Revit, and name `document` in calls until then.";
					}
					throw new McpException(MpErrorCode.InvalidParams,
						$"'{filePath}' is not a loadable family (.rfa) document." + leftOpen,
						scope.WithIntercepted(refusal));
				}

				// Revit does not necessarily hand back the file itself: opening a .rfa whose family is already
				// open as a copy from a project returns THAT copy. Reported as such.
				if (FamilyDocOrigin.IsFromProject(doc))
				{
					// The returned document keeps its project origin and is not re-marked from
					// disk, so its edits still go back to the project.
					var shared = DocumentTarget.DescribeFamilyDocument(doc);
					shared["openedFrom"] = "project";
					shared["alreadyOpen"] = true;
					if (activate) shared["activated"] = DocumentTarget.IsActiveDocument(uiapp, doc);
					shared["note"] = "Revit did not open the file: it " + (activate ? "brought forward" : "returned")
						+ " the copy of this family that is already open from a project "
						+ "(manage_families op open_from_project), which is what this familyDocument now names. "
						+ "Its edits go to the project with op load_into_project, not to the .rfa. To edit the file "
						+ "itself, close that copy first (op close) and open the file again.";
					scope.AttachWarnings(shared);
					return shared;
				}

				// Genuinely the .rfa's document; the copy the project has open has its own origin marker.
				FamilyDocOrigin.MarkFromDisk(doc);

				var result = DocumentTarget.DescribeFamilyDocument(doc);
				result["openedFrom"] = "disk";
				result["alreadyOpen"] = false;
				if (activate)
				{
					bool active = DocumentTarget.IsActiveDocument(uiapp, doc);
					result["activated"] = active;
					result["note"] = active
						? activeNote
						: "Revit opened the family but did not make it the active document; it is open in the background.";
				}
				scope.AttachWarnings(result);
				return result;
			});
		}
	}

	// create_family_from_template — create a NEW family .rfa from a .rft. Application.NewFamilyDocument
	// opens the template as an unnamed family document; we SaveAs it to the requested path, which must not
	// already exist unless overwrite:true. The family's name is its file name, which Revit does not let you
	// choose any other way.
	//
	// Nothing is left open on failure: the exit paths after the family document was started close it
	// before the error is reported. A document left behind looks like intact state.
	internal static class CreateFamilyFromTemplateTool
	{
		public static Task<JToken> ExecuteAsync(JObject args)
		{
			if (args is null)
				throw new McpException(MpErrorCode.InvalidParams, "request is required.");

			string? template = args.Value<string>("template");
			if (string.IsNullOrWhiteSpace(template))
				throw new McpException(MpErrorCode.InvalidParams,
					"template is required: an absolute path to a .rft, or a template file name (e.g. 'Generic Tag.rft') to find under Revit's family template folder.");
			// Trimmed only after the empty check, so whitespace-only input is refused instead of
			// becoming an empty name.
			template = template!.Trim();

			string? savePath = args.Value<string>("savePath");
			if (string.IsNullOrWhiteSpace(savePath))
				throw new McpException(MpErrorCode.InvalidParams,
					"savePath is required: the absolute path of the .rfa to create. The family's name is its file name.");
			savePath = savePath!.Trim();
			if (!System.IO.Path.IsPathRooted(savePath))
				throw new McpException(MpErrorCode.InvalidParams,
					$"savePath must be an absolute path; got '{savePath}'.",
					new JObject { ["kind"] = "PathNotAbsolute" });
			if (!savePath.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
				throw new McpException(MpErrorCode.InvalidParams,
					"savePath must end in .rfa.",
					new JObject { ["kind"] = "NotRfa" });

			// A missing or JSON-null overwrite means false.
			bool overwrite = args.Value<bool?>("overwrite") ?? false;
			string? categoryName = args.Value<string>("category");

			return RevitDispatcher.RunAsync(uiapp =>
			{
				var app = uiapp.Application;
				// Resolved on the Revit thread because the family template folder is read from the
				// application.
				string resolved = ResolveTemplate(app.FamilyTemplatePath, template!, ".rft", "family template");

				// The destination, before Revit writes anything: an existing file needs the caller's say-so,
				// and a family that is open cannot be written over from under its own open window.
				if (System.IO.File.Exists(savePath))
				{
					if (!overwrite)
						throw new McpException(MpErrorCode.InvalidParams,
							$"'{savePath}' already exists. Pass overwrite:true to replace it, or open it with manage_families op open_from_disk.",
							new JObject { ["kind"] = "FileExists" });
					foreach (Document existing in app.Documents)
					{
						// Compares PathName as given, case-insensitive but not normalized, so the
						// same file under another spelling of its path is not caught here.
						if (existing is not null && existing.IsValidObject
							&& string.Equals(existing.PathName, savePath, StringComparison.OrdinalIgnoreCase))
							throw new McpException(-32003,
								$"'{savePath}' is open in Revit ('{existing.Title}'), so it cannot be overwritten. Close it first.",
								new JObject { ["kind"] = "FileOpen" });
					}
				}
				string? dir = System.IO.Path.GetDirectoryName(savePath);
				if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
				{
					// Created before NewFamilyDocument so a folder failure leaves no unsaved
					// family document open.
					try { System.IO.Directory.CreateDirectory(dir); }
					catch (Exception ex)
					{
						throw new McpException(-32000,
							$"Could not create folder '{dir}': {ex.Message}",
							new JObject { ["kind"] = "CreateFolderFailed" });
					}
				}

				// NewFamilyDocument only opens the template; no model element is touched.
				using var scope = new McpWriteScope(uiapp);
				Document doc;
				try { doc = app.NewFamilyDocument(resolved); }
				catch (Exception ex)
				{
					throw new McpException(-32000,
						$"Revit could not start a family from '{resolved}': {ex.Message} " +
						"(a template authored in a newer Revit, or not a family template).",
						scope.WithIntercepted(new JObject { ["kind"] = "TemplateFailed" }));
				}
				if (doc is null || !doc.IsFamilyDocument)
					throw new McpException(-32000,
						$"Revit returned no family document for '{resolved}'.",
						scope.WithIntercepted(new JObject { ["kind"] = "RevitReturnedNothing" }));

				// The family's CATEGORY: a template's category is fixed, so a family built from it would
				// otherwise always be the template's category. Setting it here lets the same .rft become an
				// Electrical Fixture, a Mechanical Equipment, ...
				if (!string.IsNullOrWhiteSpace(categoryName))
				{
					string bicName = categoryName!.Trim();
					// The prefix is added when absent, so "DuctTerminal" and "OST_DuctTerminal"
					// both parse; parsing ignores case.
					if (!bicName.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)) bicName = "OST_" + bicName;
					Category? target = null;
					// BuiltInCategory.INVALID has the value -1 and is rejected even though it
					// parses.
					if (Enum.TryParse<BuiltInCategory>(bicName, true, out var bic) && (long)bic != -1L)
					{
						// GetCategory can throw or return null for a category this family document
						// cannot have; both end as UnknownCategory.
						try { target = Category.GetCategory(doc, bic); } catch { /* the category cannot be created in this family */ }
					}
					if (target is null)
					{
						// Closed before throwing so the unsaved family is not left open, per the
						// no-leftovers rule above.
						try { doc.Close(false); } catch { /* best effort */ }
						throw new McpException(MpErrorCode.InvalidParams,
							$"category '{categoryName}' is not a category this family can take (a BuiltInCategory name, e.g. OST_DuctTerminal, OST_MechanicalEquipment).",
							new JObject { ["kind"] = "UnknownCategory" });
					}
					try
					{
						// Category changes need a transaction in the family document; a rejection
						// from Revit shows up here and aborts it on dispose.
						using var categoryTx = new Transaction(doc, "Set family category");
						categoryTx.Start();
						doc.OwnerFamily.FamilyCategory = target;
						categoryTx.Commit();
					}
					catch (Exception ex)
					{
						try { doc.Close(false); } catch { /* best effort */ }
						throw new McpException(-32003,
							$"Revit would not make this family a {target.Name} family: {ex.Message} " +
							"(a family can only move between model categories, or between annotation categories).",
							scope.WithIntercepted(new JObject { ["kind"] = "CategoryRejected" }));
					}
				}

				// overwrite is passed through; the earlier checks already refused an existing file
				// without it, so SaveAs only replaces a file the caller allowed.
				try { doc.SaveAs(savePath, new SaveAsOptions { OverwriteExistingFile = overwrite }); }
				catch (Exception ex)
				{
					try { doc.Close(false); } catch { /* best effort */ }
					throw new McpException(-32000,
						$"Revit could not save the new family to '{savePath}': {ex.Message}",
						scope.WithIntercepted(new JObject { ["kind"] = "SaveFailed" }));
				}

				// After SaveAs the document's PathName is savePath, so open_family_from_disk on
				// that path finds it as already open.
				FamilyDocOrigin.MarkFromDisk(doc); // saved, so it is AS the .rfa from here on
				var result = DocumentTarget.DescribeFamilyDocument(doc);
				result["openedFrom"] = "template";
				result["templatePath"] = resolved;
				// What category the family ended up with, so a caller knows whether to author it differently.
				try
				{
					var made = doc.OwnerFamily?.FamilyCategory;
					if (made is not null)
					{
						result["familyCategory"] = made.Name ?? "";
						// A category id that is not a built-in category leaves builtInCategory
						// unset rather than reporting a number.
						var mbic = (BuiltInCategory)made.Id.GetIdValue();
						if (Enum.IsDefined(typeof(BuiltInCategory), mbic)) result["builtInCategory"] = mbic.ToString();
						if (made.CategoryType == CategoryType.Annotation)
							result["labelsNote"] = "Annotation family: Revit's API cannot create LABELS (the parameter text a tag shows). Load the shared parameters the labels need with edit_family op add_parameter first, then add the labels in Revit's family editor (open the saved .rfa, Create > Label) — the parameters will already be in its list.";
					}
				}
				catch { /* best effort: a family editor that doesn't own a category */ }
				scope.AttachWarnings(result);
				return result;
			});
		}

		// Resolves a template argument. An absolute path is taken as it is (it must exist and end in `ext`); a
		// name is looked up under templateRoot and its subfolders, a name with a folder part relative to the root
		// first. No match, or more than one, is refused; a miss lists the closest file names.
		internal static string ResolveTemplate(string templateRoot, string template, string ext, string what)
		{
			// A rooted path is used as given, without lookup under templateRoot, and must carry
			// the expected extension.
			if (System.IO.Path.IsPathRooted(template))
			{
				if (!template.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
					throw new McpException(MpErrorCode.InvalidParams,
						$"template must be a {ext} {what}.",
						new JObject { ["kind"] = ext == ".rft" ? "NotRft" : "NotRte" });
				if (!System.IO.File.Exists(template))
					throw new McpException(MpErrorCode.InvalidParams,
						$"No template at '{template}'.",
						new JObject { ["kind"] = "TemplateNotFound" });
				return template;
			}

			if (string.IsNullOrWhiteSpace(templateRoot) || !System.IO.Directory.Exists(templateRoot))
				throw new McpException(-32003,
					$"Revit's {what} folder is not set or does not exist ('{templateRoot ?? ""}'), so " +
					$"'{template}' cannot be looked up. Pass the template's absolute path.",
					new JObject { ["kind"] = "NoTemplateFolder" });

			// The extension is appended when missing: "Generic Tag" becomes "Generic Tag.rft".
			string want = template.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? template : template + ext;
			string[] files;
			try { files = System.IO.Directory.GetFiles(templateRoot, "*" + ext, System.IO.SearchOption.AllDirectories); }
			catch (Exception ex)
			{
				throw new McpException(-32000,
					$"Could not read the template folder '{templateRoot}': {ex.Message}",
					new JObject { ["kind"] = "TemplateFolderUnreadable" });
			}

			// A name with a folder part is first tried relative to the root; "Annotations/Generic
			// Tag.rft" becomes the root joined with "Annotations\Generic Tag.rft".
			if (want.IndexOfAny(new[] { '\\', '/' }) >= 0)
			{
				string relative = System.IO.Path.GetFullPath(System.IO.Path.Combine(templateRoot, want.Replace('/', '\\')));
				if (System.IO.File.Exists(relative))
					return relative;
			}

			// Only the file name is compared, so the same name in two subfolders is ambiguous and
			// refused rather than picked.
			List<string> exact = files
				.Where(p => string.Equals(System.IO.Path.GetFileName(p), want, StringComparison.OrdinalIgnoreCase))
				.ToList();
			if (exact.Count == 1)
				return exact[0];
			if (exact.Count > 1)
				throw new McpException(MpErrorCode.InvalidParams,
					$"'{want}' is in more than one folder under '{templateRoot}'. Pass the absolute path of the one you mean.",
					new JObject
					{
						["kind"] = "TemplateAmbiguous",
						["matches"] = new JArray(exact.Select(p => (JToken)p).ToArray()),
					});

			string[] words = System.IO.Path.GetFileNameWithoutExtension(want)
				.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
			// First try files containing every word; if none, fall back to files containing any
			// word of three or more letters, so short words like "a" do not match everything.
			List<string> candidates = files.Where(p => words.All(w => FileNameContains(p, w))).ToList();
			if (candidates.Count == 0)
				candidates = files.Where(p => words.Any(w => w.Length >= 3 && FileNameContains(p, w))).ToList();
			// Ranked by how many words match, then by name; paths are shown relative to the root
			// and capped at 40.
			List<string> close = candidates
				.OrderByDescending(p => words.Count(w => FileNameContains(p, w)))
				.ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
				.Select(p => p.Substring(templateRoot.Length).TrimStart('\\', '/'))
				.Take(40)
				.ToList();

			throw new McpException(MpErrorCode.InvalidParams,
				$"No template named '{want}' under '{templateRoot}'." +
				(close.Count > 0 ? " Close matches: " + string.Join(", ", close) + "." : "") +
				$" Pass a name from closeMatches, or an absolute {ext} path.",
				new JObject
				{
					["kind"] = "TemplateNotFound",
					["templateFolder"] = templateRoot,
					["closeMatches"] = new JArray(close.Select(n => (JToken)n).ToArray()),
				});
		}

		/// <summary>
		/// Matches inside the file name only, not its folders, case-insensitive.
		/// </summary>
		internal static bool FileNameContains(string path, string word)
			=> System.IO.Path.GetFileName(path).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
	}
}
