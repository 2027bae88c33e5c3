/*
 * Provides a thread-exception handler that reports errors and closes the active form, plus three
 * commands that move per-panel and per-circuit data between projects. FromProject opens another
 * project file and copies stored data from its panels to panels of the same name in the current
 * document, matching circuits by circuit number. Export writes the same data to a tagged text
 * file, with one PANEL block per panel and CIRCUIT blocks keyed by start slot. Import reads that
 * file back, matching panels by name and circuits by start slot. FromProject and Import stop at
 * ambiguous panel names unless the user continues, and make all their changes inside one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Forms;

using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

using Newtonsoft.Json;

namespace ZallaNix
{
	/// <summary>
	/// Holds the form whose thread exceptions are reported. The handler's signature matches
	/// ThreadExceptionEventHandler, so it can be attached to Application.ThreadException.
	/// </summary>
	public class DMThread
	{
		/// <summary>
		/// While this is null, Exception does nothing, so it must be set to the open form for
		/// errors to be reported and the form closed.
		/// </summary>
		public static System.Windows.Forms.Form currentForm = null;

		/// <summary>
		/// Reports the exception through DMCommand and then closes currentForm, so an unhandled
		/// exception on that form's thread ends the form.
		/// </summary>
		public static void Exception(object sender, System.Threading.ThreadExceptionEventArgs t)
		{
			if (currentForm != null)
			{
				if (t != null)
				{
					// A Revit ArgumentNullException that carries a parameter name is reported as a
					// missing shared parameter named by ParamName; any other exception goes to the
					// generic handler.
					if (t.Exception as Autodesk.Revit.Exceptions.ArgumentNullException is Autodesk.Revit.Exceptions.ArgumentNullException c)
					{
						if (c.ParamName != null)
						{
							DMCommand.HandleExceptionMessage("Shared parameter \"" + c.ParamName + "\" could not be found.\nClose and reopen this file to recreate the parameters.",
								"Thread Exception\nShared parameter \"" + c.ParamName + "\" could not be found.", "Thread", c, null);
						}
						else
						{
							DMCommand.HandleException("Thread", t.Exception);
						}
					}
					else
					{
						DMCommand.HandleException("Thread", t.Exception);
					}
				}
				else
				{
					// A null event argument is tracked and shown as an unknown error; the form is
					// still closed below.
					DMAnalytics.TrackError(false, "Thread", null, "thread_exception_args_null", null);
					DMUtil.MessageBox("Unknown thread exception.\n\nException is null.");
				}
				currentForm.Close();
			}
		}
	}
	public class Recover
	{
		public static void FromProject(UIDocument uidoc)
		{
			Document doc = uidoc.Document;
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Select project to recover from";
			try
			{
				// A failure to get the project folder is ignored, so the dialog opens at its
				// default location instead.
				openFileDialog.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
			}
			catch (Exception)
			{
			}
			openFileDialog.Filter = "Revit Project|*.rvt";
			openFileDialog.RestoreDirectory = true;
			if (openFileDialog.ShowDialog(new RevitWindowHandle(uidoc.Application)) == System.Windows.Forms.DialogResult.OK)
			{
				Document doc2;
				try
				{
					doc2 = doc.Application.OpenDocumentFile(openFileDialog.FileName);
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException)
				{
					// Cancelling the open inside Revit ends the command without a message.
					return;
				}
				catch (Exception ex)
				{
					DMCommand.HandleExceptionMessage("Error opening recovery project file.\n\nFile Name: " + openFileDialog.FileName, "FromProject", "FromProject", ex, null);
					return;
				}
				try
				{
					// Maps each panel name in the recovery project to its panel, and remaps a name
					// seen more than once to null so it is never used as a source. Example: names
					// A, B, A, A give num 1, with A mapped to null and B to its panel, because the
					// third A finds null and is not counted again.
					Dictionary<string, FamilyInstance> dictionary = new Dictionary<string, FamilyInstance>();
					string text = "";
					int num = 0;
					foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc2, false, false, false))
					{
						FamilyInstance value;
						if (dictionary.TryGetValue(panel.Name, out value))
						{
							if (value != null)
							{
								// Only the first ten duplicate names are listed; the eleventh adds
								// an ellipsis, and later ones only raise the count.
								if (num < 10)
								{
									text = text + "\n" + panel.Name;
								}
								else if (num == 10)
								{
									text += "\n. . .";
								}
								num++;
								dictionary.Remove(panel.Name);
								dictionary.Add(panel.Name, null);
							}
						}
						else
						{
							dictionary.Add(panel.Name, panel);
						}
					}
					// Substring(1) drops the leading newline. Any dialog result other than 1
					// aborts before the current document is changed.
					if (num > 0 && DMUtil.DoTaskDialog("Duplicate panel names found in the recovery project.", text.Substring(1), "Continue with the recovery", true) != 1)
					{
						return;
					}
					// Panels of the current document are matched by name and are not checked for
					// duplicates, so same-named targets all receive the same source data.
					using (Transaction transaction = new Transaction(doc, "Recovered DME data"))
					{
						transaction.Start();
						foreach (FamilyInstance panel2 in DistributionEquipment.FindAllPanels(doc, false, false, false))
						{
							if (dictionary.TryGetValue(panel2.Name, out FamilyInstance value2) && value2 != null)
							{
								// Panel data is copied before circuits, so a source panel with no
								// assigned systems still has its panel data recovered when the
								// continue below skips the circuit step.
								ElementInfo.GetPanelInfo(panel2).TransferData(ElementInfo.GetPanelInfo(value2));
								Dictionary<string, ElectricalSystem> dictionary2 = new Dictionary<string, ElectricalSystem>();
								MEPModel panel3 = value2.MEPModel;
								if (panel3 != null)
								{
									if (panel3.GetAssignedElectricalSystems().Count == 0)
									{
										continue;
									}
									// Source power circuits are indexed by circuit number; if two
									// share a number, the first one is kept.
									foreach (ElectricalSystem assignedElectricalSystem in panel3.GetAssignedElectricalSystems())
									{
										if (Circuit.IsPower(assignedElectricalSystem) && !dictionary2.ContainsKey(assignedElectricalSystem.CircuitNumber))
										{
											dictionary2.Add(assignedElectricalSystem.CircuitNumber, assignedElectricalSystem);
										}
									}
									panel3 = panel2.MEPModel;
									if (panel3 != null)
									{
										if (panel3.GetAssignedElectricalSystems().Count == 0)
										{
											continue;
										}
										foreach (ElectricalSystem assignedElectricalSystem2 in panel3.GetAssignedElectricalSystems())
										{
											// Only target power circuits whose number exists on
											// the source panel receive data; the others are left
											// unchanged.
											if (Circuit.IsPower(assignedElectricalSystem2) && dictionary2.TryGetValue(assignedElectricalSystem2.CircuitNumber, out ElectricalSystem value3))
											{
												ElementInfo.GetCircuitInfo(assignedElectricalSystem2).TransferData(ElementInfo.GetCircuitInfo(value3));
											}
										}
									}
								}
							}
						}
						transaction.Commit();
					}
					doc2.Close(false);
				}
				finally
				{
					// The document is normally closed after the commit already. This block closes
					// it only while it is still valid, which covers the return after the duplicate
					// prompt and any exception.
					if (doc2 != null && doc2.IsValidObject)
					{
						try
						{
							doc2.Close(false);
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes one PANEL block per panel: the name between NAME tags, then the panel data from
		/// ExportData, then a CIRCUIT block for each power circuit holding its start slot and
		/// circuit data. Import depends on this order.
		/// </summary>
		public static void Export(UIDocument uidoc)
		{
			Document doc = uidoc.Document;
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Title = "Project export file name";
			try
			{
				saveFileDialog.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
				saveFileDialog.FileName = Path.GetFileNameWithoutExtension(doc.PathName);
			}
			catch (Exception)
			{
			}
			saveFileDialog.Filter = "DM Project Export|*.dmexport";
			saveFileDialog.RestoreDirectory = true;
			if (saveFileDialog.ShowDialog(new RevitWindowHandle(uidoc.Application)) == System.Windows.Forms.DialogResult.OK)
			{
				StreamWriter streamWriter = File.CreateText(saveFileDialog.FileName);
				Dictionary<string, FamilyInstance> dictionary = new Dictionary<string, FamilyInstance>();
				foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
				{
					streamWriter.WriteLine("<PANEL>");
					streamWriter.WriteLine("<NAME>");
					streamWriter.WriteLine(panel.Name);
					streamWriter.WriteLine("</NAME>");
					ElementInfo.GetPanelInfo(panel).ExportData(streamWriter);
					MEPModel panel2 = panel.MEPModel;
					if (panel2 != null && panel2.GetAssignedElectricalSystems().Count != 0)
					{
						foreach (ElectricalSystem assignedElectricalSystem in panel2.GetAssignedElectricalSystems())
						{
							if (Circuit.IsPower(assignedElectricalSystem))
							{
								streamWriter.WriteLine("<CIRCUIT>");
								// The start slot, not the circuit number, is the key that Import
								// uses to match circuits.
								streamWriter.WriteLine(assignedElectricalSystem.StartSlot);
								ElementInfo.GetCircuitInfo(assignedElectricalSystem).ExportData(streamWriter);
								streamWriter.WriteLine("</CIRCUIT>");
							}
						}
					}
					streamWriter.WriteLine("</PANEL>");
				}
				streamWriter.Close();
			}
		}

		public static void Import(UIDocument uidoc)
		{
			Document doc = uidoc.Document;
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Project export file to import";
			try
			{
				openFileDialog.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
			}
			catch (Exception)
			{
			}
			openFileDialog.Filter = "DM Project Export|*.dmexport";
			openFileDialog.RestoreDirectory = true;
			if (openFileDialog.ShowDialog(new RevitWindowHandle(uidoc.Application)) == System.Windows.Forms.DialogResult.OK)
			{
				// FileName is already a full path, so Path.Combine returns it unchanged.
				string path = Path.Combine(Path.GetDirectoryName(openFileDialog.FileName), openFileDialog.FileName);
				Dictionary<string, FamilyInstance> dictionary = new Dictionary<string, FamilyInstance>();
				string text = "";
				int num = 0;
				// Unlike FromProject, duplicates are found among the current document's panels,
				// which are the import targets; a duplicated name imports nothing.
				foreach (FamilyInstance panel in DistributionEquipment.FindAllPanels(doc, false, false, false))
				{
					FamilyInstance value;
					if (dictionary.TryGetValue(panel.Name, out value))
					{
						if (value != null)
						{
							if (num < 10)
							{
								text = text + "\n" + panel.Name;
							}
							else if (num == 10)
							{
								text += "\n. . .";
							}
							num++;
							dictionary.Remove(panel.Name);
							dictionary.Add(panel.Name, null);
						}
					}
					else
					{
						dictionary.Add(panel.Name, panel);
					}
				}
				if (num > 0 && DMUtil.DoTaskDialog("Duplicate panel names found in the recovery project.", text.Substring(1), "Continue with the recovery", true) != 1)
				{
					return;
				}
				using (Transaction transaction = new Transaction(doc, "Recovered DME data"))
				{
					transaction.Start();
					StreamReader streamReader = new StreamReader(path);
					string text2 = streamReader.ReadLine();
					while (text2 != null)
					{
						if (text2 == "<PANEL>")
						{
							text2 = streamReader.ReadLine();
							if (text2 == "<NAME>")
							{
								// A name spread over several lines is joined with single spaces
								// until the closing tag or the end of the file.
								string text3 = streamReader.ReadLine();
								text2 = streamReader.ReadLine();
								while (text2 != "</NAME>" && text2 != null)
								{
									text3 = text3 + " " + text2;
									text2 = streamReader.ReadLine();
								}
								if (dictionary.TryGetValue(text3, out FamilyInstance value2) && value2 != null)
								{
									// Circuit parsing starts from wherever ImportData leaves the
									// reader; the next line read is expected to be a CIRCUIT tag
									// or the end of the block.
									ElementInfo.GetPanelInfo(value2).ImportData(streamReader);
									text2 = streamReader.ReadLine();
									Dictionary<string, ElectricalSystem> circuits = new Dictionary<string, ElectricalSystem>();
									if (value2.MEPModel is MEPModel panel2)
									{
										foreach (ElectricalSystem assignedElectricalSystem in panel2.GetAssignedElectricalSystems())
										{
											if (Circuit.IsPower(assignedElectricalSystem) && !circuits.ContainsKey(assignedElectricalSystem.StartSlot.ToString()))
											{
												circuits.Add(assignedElectricalSystem.StartSlot.ToString(), assignedElectricalSystem);
											}
										}
									}
									while (text2 == "<CIRCUIT>")
									{
										// The first line of a circuit block is its start slot,
										// matched against the panel's power circuits; unmatched
										// circuits are passed over by the scan below.
										string sCircNo = streamReader.ReadLine();
										if (circuits.TryGetValue(sCircNo, out ElectricalSystem circuit))
										{
											ElementInfo.GetCircuitInfo(circuit).ImportData(streamReader);
										}
										// Skips forward to the closing CIRCUIT tag and then reads
										// one more line, so the loop continues only while the next
										// block is another circuit.
										while (text2 != "</CIRCUIT>" && text2 != null)
										{
											text2 = streamReader.ReadLine();
										}
										if (text2 != null)
										{
											text2 = streamReader.ReadLine();
										}
									}
								}
								// Unmatched or ambiguous panels, and any lines left in a matched
								// block, are skipped by scanning to the closing PANEL tag.
								while (text2 != "</PANEL>" && text2 != null)
								{
									text2 = streamReader.ReadLine();
								}
							}
						}
						text2 = streamReader.ReadLine();
					}
					transaction.Commit();
					streamReader.Close();
				}
			}
		}
	}
}
