using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
	/// <summary>
	/// MCP tool `open_project`: opens an existing Revit project file (.rvt) and, by default,
	/// activates it. With `activate: false` the project is opened without a window.
	///
	/// An already-open project is reactivated instead of opened twice.
	///
	/// Opening never saves and never touches other open projects. detachFromCentral / audit are opt-in.
	/// </summary>
	internal static class OpenProjectTool
	{
		public static Task<JToken> ExecuteAsync(JObject args)
		{
			if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");

			string filePath = args.Value<string>("filePath");
			if (string.IsNullOrWhiteSpace(filePath))
			{
				throw new McpException(McpErrors.InvalidParams, "filePath is required.");
			}
			// A key that is missing or JSON null means false; Value<bool> is read only once the
			// token is known to be present and non-null.
			bool detach = args["detachFromCentral"] != null && args["detachFromCentral"].Type != JTokenType.Null && args.Value<bool>("detachFromCentral");
			bool audit = args["audit"] != null && args["audit"].Type != JTokenType.Null && args.Value<bool>("audit");
			if (audit && McpReadOnly.IsReadOnly())
			{
				throw new McpException(
					-32011,
					McpServerHost.Product + " MCP is in READ-ONLY mode, so open_project with audit=true (a model-repair write) is blocked. Open without audit, or ask the user to enable read-write.",
					new JObject { ["kind"] = "ReadOnly" });
			}
			// activate defaults to true when the key is missing or null, the opposite default to
			// detach and audit.
			bool activate = args["activate"] == null || args["activate"].Type == JTokenType.Null || args.Value<bool>("activate");

			return RevitDispatcher.RunAsync<JToken>(uiApplication =>
			{
				// The existence check runs on the Revit thread, just before the open itself.
				if (!File.Exists(filePath))
				{
					throw new McpException(McpErrors.InvalidParams, "File not found: " + filePath);
				}
				if (!filePath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
				{
					throw new McpException(McpErrors.InvalidParams, "filePath must point to a .rvt project file.");
				}

				// Same file already open: reactivate instead of opening a duplicate.
				foreach (Document open in uiApplication.Application.Documents)
				{
					// Linked and family documents are skipped, so only a project opened in its own
					// right counts as already open.
					if (open == null || !open.IsValidObject || open.IsLinked || open.IsFamilyDocument)
					{
						continue;
					}
					// Paths are compared as plain strings ignoring case, so a different spelling
					// of the same file (relative, short name, mapped drive) is not recognised and
					// gets opened again.
					if (!string.IsNullOrEmpty(open.PathName)
						&& string.Equals(open.PathName, filePath, StringComparison.OrdinalIgnoreCase))
					{
						// Nothing to do when the caller did not ask to activate, or when the document
						// is already the active one. Otherwise bring it to the front; a failure to do so
						// is reported through activated/note, not as an error.
						JObject described = DescribeProject(uiApplication, open);
						described["alreadyOpen"] = true;
						bool isActive = DocumentTarget.IsActiveDocument(uiApplication, open);
						// This branch covers both "activate=false" and "already active": activated
						// reports the real active state rather than the request.
						if (!activate || isActive)
						{
							described["activated"] = isActive;
							if (activate && isActive)
							{
								described["note"] = "Already open AND already the active document; nothing to do.";
							}
							else if (!activate)
							{
								described["note"] = "Already open. activate=false, so Revit's focus was left where it was.";
							}
							return described;
						}
						// Activation needs a view to show; a document with none is reported as not
						// activated rather than failing.
						View activationView = DocumentTarget.PickActivationView(open);
						if (activationView == null)
						{
							described["activated"] = false;
							described["note"] =
								"Already open, but it has no view that can be shown, so it could not be brought to the front.";
							return described;
						}
						try
						{
							DocumentTarget.ActivationResult activation;
							string why;
							// Dialogs are suppressed only for the activation call.
							using (new SuppressRevitDialogs(uiApplication, 1001))
							{
								activation = DocumentTarget.ActivateView(uiApplication, open, activationView, out why);
							}

							// A pending activation is reported as such (activationPending), not as activated.
							bool flipped = activation == DocumentTarget.ActivationResult.Applied;
							described["activated"] = flipped;
							described["activationPending"] = activation == DocumentTarget.ActivationResult.Pending;
							described["activationViewId"] = activationView.Id.GetIdValue();
							described["note"] = flipped
								? "Already open; brought to the front on view " + activationView.Id.GetIdValue() + " ('" + activationView.Name + "')."
								: activation == DocumentTarget.ActivationResult.Pending
									? why
									: "Already open, but it could not be brought to the front. " + why;
							// isActive is overwritten with the activation outcome, because the
							// value from DescribeProject was taken before the activation.
							described["isActive"] = flipped;
						}
						catch (Exception activateEx)
						{
							described["activated"] = false;
							described["note"] =
								"Already open, but Revit refused to bring it to the front: " + activateEx.Message;
						}
						return described;
					}
				}

				ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath);
				OpenOptions options = new OpenOptions();
				if (audit)
				{
					options.Audit = true;
				}
				if (detach)
				{
					// Detaching keeps the worksets, so the opened copy is no longer tied to its
					// central model.
					options.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
				}

				Document document;
				try
				{
					// Warnings and dialogs raised while opening are suppressed so the open does not wait on the user.
					using (new SuppressRevitWarnings(uiApplication.Application, true))
					{
						// Inside the suppression scope the open does not wait on the user to
						// dismiss a dialog.
						using (new SuppressRevitDialogs(uiApplication, 1))
						{
							// activate=false opens the file without a window.
							document = activate
								? uiApplication.OpenAndActivateDocument(modelPath, options, false)?.Document
								: uiApplication.Application.OpenDocumentFile(modelPath, options);
						}
					}
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException cancel)
				{
					throw new McpException(
						McpErrorCodes.ServerError,
						"User canceled open of file '" + filePath + "': " + cancel.Message);
				}
				catch (CorruptModelException corrupt)
				{
					throw new McpException(
						McpErrorCodes.ServerError,
						"Cannot open '" + filePath + "': " + corrupt.Message + " (the file may be authored in a newer Revit version than this session).",
						new JObject { ["kind"] = "OpenFailed" });
				}
				catch (Autodesk.Revit.Exceptions.ApplicationException appEx)
				{
					throw new McpException(McpErrorCodes.ServerError, "Revit could not open '" + filePath + "': " + appEx.Message, new JObject { ["kind"] = "OpenFailed" });
				}

				if (document == null)
				{
					throw new McpException(
						McpErrorCodes.ServerError,
						"Revit returned no document for '" + filePath + "'.",
						new JObject { ["kind"] = "RevitReturnedNothing" });
				}
				// The .rvt extension check does not prove the content is a project, so a family
				// document opened through here is closed unsaved before the error.
				if (document.IsFamilyDocument)
				{
					// A family document is closed again and the caller is pointed to the family tool.
					try { document.Close(false); } catch { }
					throw new McpException(
						McpErrors.InvalidParams,
						"'" + filePath + "' is a family (.rfa) document; use manage_families op open_from_disk.");
				}

				JObject result = DescribeProject(uiApplication, document);
				result["alreadyOpen"] = false;
				// For a fresh open, activated echoes the request rather than checking the active
				// document.
				result["activated"] = activate;
				result["detachedFromCentral"] = detach;
				result["audited"] = audit;
				return result;
			});
		}

		/// <summary>
		/// The shape shared by open_project / create_project: the project's title and path, whether
		/// it is the active document, whether it is workshared, and whether it is read-only.
		/// </summary>
		internal static JObject DescribeProject(UIApplication uiApplication, Document document)
		{
			Document active = uiApplication.ActiveUIDocument?.Document;
			bool workshared = false;
			try
			{
				// A failure reading IsWorkshared leaves the flag false instead of failing the
				// description.
				workshared = document.IsWorkshared;
			}
			catch
			{ }

			return new JObject
			{
				["title"] = document.Title,
				["pathName"] = document.PathName ?? "",
				["isActive"] = active != null && document.Equals(active),
				["isWorkshared"] = workshared,
				["isReadOnly"] = document.IsReadOnly,
			};
		}
	}
}
