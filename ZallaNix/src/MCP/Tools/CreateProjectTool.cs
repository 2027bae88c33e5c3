using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
	/// <summary>
	/// MCP tool `create_project`: creates a model from a project template and saves it at the given path.
	///
	/// By default (`activate: true`) the saved project is reopened as the ACTIVE project;
	/// with `activate: false` it stays open in the background with no window.
	///
	/// Never overwrites an existing file.
	/// </summary>
	internal static class CreateProjectTool
	{
		public static Task<JToken> ExecuteAsync(JObject args)
		{
			if (args == null) throw new McpException(McpErrors.InvalidParams, "request is required.");

			// The argument is savePath here, not filePath as in open_project.
			string filePath = args.Value<string>("savePath");
			if (string.IsNullOrWhiteSpace(filePath))
			{
				throw new McpException(McpErrors.InvalidParams, "savePath is required.");
			}
			// An absolute path is required because a relative one would resolve against the
			// process's current directory.
			if (!Path.IsPathRooted(filePath))
			{
				throw new McpException(McpErrors.InvalidParams, "savePath must be an absolute path.");
			}
			if (!filePath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
			{
				throw new McpException(McpErrors.InvalidParams, "savePath must end with .rvt.");
			}
			string template = args.Value<string>("template");
			// Activates by default.
			bool activate = args["activate"] == null || args["activate"].Type == JTokenType.Null || args.Value<bool>("activate");

			return RevitDispatcher.RunAsync<JToken>(uiApplication =>
			{
				Autodesk.Revit.ApplicationServices.Application application = uiApplication.Application;

				// Refuse before doing anything, so an existing file is never saved over.
				if (File.Exists(filePath))
				{
					throw new McpException(
						McpErrors.InvalidParams,
						"A file already exists at '" + filePath + "'. create_project never overwrites; choose another path, or open it with open_project.",
						new JObject { ["kind"] = "FileExists" });
				}

				// Template resolution can throw, but nothing has been created yet, so nothing
				// needs cleaning up.
				string resolvedTemplate = ResolveTemplate(application, template);

				Document document;
				try
				{
					using (new SuppressRevitWarnings(application, true))
					{
						using (new SuppressRevitDialogs(uiApplication, 1))
						{
							document = application.NewProjectDocument(resolvedTemplate);
						}
					}
				}
				catch (Autodesk.Revit.Exceptions.ApplicationException appEx)
				{
					throw new McpException(
						McpErrorCodes.ServerError,
						"Revit could not create a project from '" + resolvedTemplate + "': " + appEx.Message,
						new JObject { ["kind"] = "CreateFailed" });
				}

				if (document == null)
				{
					throw new McpException(McpErrorCodes.ServerError, "Revit returned no document for template '" + resolvedTemplate + "'.", new JObject { ["kind"] = "RevitReturnedNothing" });
				}

				try
				{
					string folder = Path.GetDirectoryName(filePath);
					// A root path such as "C:\x.rvt" yields a folder, while a bare root yields
					// null, so CreateDirectory is skipped there.
					if (!string.IsNullOrEmpty(folder))
					{
						Directory.CreateDirectory(folder);
					}

					using (new SuppressRevitWarnings(application, true))
					{
						using (new SuppressRevitDialogs(uiApplication, 1))
						{
							document.SaveAs(
								ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath),
								new SaveAsOptions { OverwriteExistingFile = false });
						}
					}
				}
				catch (Exception saveEx)
				{
					try { document.Close(false); } catch { }
					throw new McpException(
						McpErrorCodes.ServerError,
						"The project was created but could not be saved to '" + filePath + "', so it was closed again: " + saveEx.Message,
						new JObject { ["kind"] = "SaveFailed" });
				}

				string note = null;
				if (activate)
				{
					// Close the background copy first so the activated one is the only session of the file.
					try
					{
						// The document is closed before reopening so the file is not open twice in
						// one session.
						document.Close(false);
						using (new SuppressRevitWarnings(application, true))
						{
							using (new SuppressRevitDialogs(uiApplication, 1))
							{
								// Reopening by path activates the saved file, whose window then
								// shows the project at its saved location.
								document = uiApplication.OpenAndActivateDocument(filePath)?.Document;
							}
						}
					}
					catch (Exception actEx)
					{
						// The project was created and saved; only the activation failed.
						document = null;
						note = "The project was created and saved, but Revit could not open it in a window: " + actEx.Message + " Open it with open_project.";
					}
				}
				else
				{
					// Left open in the background, with no window.
					note = "Open in the background with no window: tools reach it through `document`, and "
						+ "open_project (activate=true) shows it in Revit.";
				}

				// Without a valid document, describe the saved file from its path.
				JObject result = document != null && document.IsValidObject
					? OpenProjectTool.DescribeProject(uiApplication, document)
					: new JObject { ["title"] = Path.GetFileNameWithoutExtension(filePath), ["pathName"] = filePath, ["isActive"] = false };
				result["template"] = resolvedTemplate;
				// Whether this project actually ended up as the active document.
				result["activated"] = activate && document != null && DocumentTarget.IsActiveDocument(uiApplication, document);
				if (note != null) result["note"] = note;
				return result;
			});
		}

		/// <summary>
		/// An explicit template is resolved against Revit's templates folder; no template means
		/// Revit's own default project template (an error if it is unset or missing).
		/// </summary>
		private static string ResolveTemplate(Autodesk.Revit.ApplicationServices.Application app, string template)
		{
			string appDefault = null;
			try { appDefault = app.DefaultProjectTemplate; } catch { }

			if (string.IsNullOrWhiteSpace(template))
			{
				// The default template is used only when it is set and exists on disk; otherwise
				// the caller must name one.
				if (!string.IsNullOrEmpty(appDefault) && File.Exists(appDefault))
				{
					return appDefault;
				}
				throw new McpException(
					McpErrors.InvalidParams,
					"No template given, and Revit has no default project template set (Options > File Locations). Pass `template`.",
					new JObject { ["kind"] = "NoDefaultTemplate" });
			}

			// The default template's folder, or its parent when that parent is named "Templates".
			string templatesRoot = string.IsNullOrEmpty(appDefault) ? null : Path.GetDirectoryName(appDefault);
			string parentRoot = string.IsNullOrEmpty(templatesRoot) ? null : Path.GetDirectoryName(templatesRoot);
			// With a default of ".../Templates/English/Default.rte", the root becomes
			// ".../Templates", so a template in a sibling language folder can still be found.
			if (!string.IsNullOrEmpty(parentRoot) && string.Equals(Path.GetFileName(parentRoot), "Templates", StringComparison.OrdinalIgnoreCase))
			{
				templatesRoot = parentRoot;
			}
			return CreateFamilyFromTemplateTool.ResolveTemplate(templatesRoot, template.Trim(), ".rte", "project template");
		}
	}
}
