using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using ZallaNix.MCP;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
	/// <summary>
	/// Saves a document in place. Before the save, the previous file on disk is copied into a
	/// sibling folder `{project folder}/AI Backups/{title} yyyy-MM-dd HHmmss.rvt`; after the save,
	/// older backups of the same model are pruned.
	/// Workshared, cloud and never-saved models are saved without a backup.
	/// </summary>
	internal static class AgentSave
	{
		/// <summary>
		/// Name of the backup folder next to the project file.
		/// </summary>
		internal const string BackupFolderName = "AI Backups";

		/// <summary>
		/// Timestamp format of backup file names (local time).
		/// </summary>
		private const string StampFormat = "yyyy-MM-dd HHmmss";

		/// <summary>
		/// Saves <paramref name="doc" /> in place: backup, save, then backup pruning.
		/// A document with no unsaved changes is neither saved nor backed up.
		/// </summary>
		internal static JObject Save(Document doc)
		{
			string path = doc.PathName ?? "";
			JObject result = new JObject
			{
				["title"] = doc.Title,
				["pathName"] = path,
				["workshared"] = doc.IsWorkshared,
			};

			// Returning here before the backup means a save with no changes never adds a backup or
			// triggers pruning.
			if (!doc.IsModified)
			{
				result["saved"] = false;
				result["unchanged"] = true;
				result["message"] = "The document has no unsaved changes; nothing was saved or backed up.";
				return result;
			}

			// Decide up front whether a backup applies.
			string backupSkippedFor =
				doc.IsWorkshared ? "workshared"
				: doc.IsModelInCloud ? "cloud"
				: !File.Exists(path) ? "fileNotOnDisk"
				: null;

			string backupPath = null;
			// A never-saved model has an empty path, which fails File.Exists and so takes the
			// "fileNotOnDisk" branch.
			if (backupSkippedFor == null)
			{
				try
				{
					// The stamp has one-second resolution; two backups in the same second share a
					// name, and the copy overwrites the first.
					backupPath = CopyToBackups(path, DateTime.Now);
				}
				catch (Exception backupEx) when (
					backupEx is IOException || backupEx is UnauthorizedAccessException || backupEx is NotSupportedException || backupEx is ArgumentException)
				{
					// Without a backup the save is refused, so the previous version is not lost.
					throw new McpException(
						McpErrorCodes.ServerError,
						"Did not save '" + doc.Title + "': backing up the current file to '"
							+ BackupFolderName + "' failed (" + backupEx.Message + "). Saving without the"
							+ " backup would overwrite the only copy of the previous version. Ask"
							+ " the user to free disk space or fix folder permissions, or to save in Revit.",
						new JObject
						{
							["kind"] = "BackupFailed",
						});
				}
			}

			try
			{
				// The backup is already written here, so after a failed save it is still there and
				// its path is returned in the error.
				doc.Save();
			}
			catch (Autodesk.Revit.Exceptions.ApplicationException appEx)
			{
				throw new McpException(
					McpErrorCodes.ServerError,
					"Failed to save '" + doc.Title + "': " + appEx.Message,
					new JObject
					{
						["kind"] = "SaveFailed",
						["backupPath"] = backupPath ?? "",
					});
			}

			result["saved"] = true;

			if (backupPath == null)
			{
				// Both the cloud and never-saved cases get the "no local file" message.
				result["backupSkipped"] = backupSkippedFor;
				result["message"] =
					backupSkippedFor == "workshared"
						? "Saved the local file. Not synchronized with central; central keeps the version from before this work."
					: "Saved in place. No backup was made: the model has no local file to copy.";
				return result;
			}

			result["backupPath"] = backupPath;

			// Pruning is best-effort: a failed prune is reported and the save stands.
			try
			{
				// The base name comes from the project path, the same one used to name the backup,
				// so pruning only touches this model's backups.
				List<string> pruned = Prune(Path.GetDirectoryName(backupPath), Path.GetFileNameWithoutExtension(path), DateTime.Now);
				result["backupsRemoved"] = pruned.Count;
			}
			catch (Exception pruneEx)
			{
				result["backupPruneError"] = pruneEx.Message;
			}

			result["message"] = "Saved in place. The previous version of the file is in '" + backupPath + "'.";
			return result;
		}

		/// <summary>
		/// Copies the file at <paramref name="projectPath" /> into the sibling "AI Backups" folder
		/// under a fresh timestamped name, returning the backup path.
		/// </summary>
		/// <remarks>
		/// <b>Why a copy and not a rename.</b> The caller saves the file right after this, at the original path.
		/// Moving it away first would leave the path empty on a save failure. A copy leaves the file exactly where the caller will save it.
		/// </remarks>
		internal static string CopyToBackups(string projectPath, DateTime now)
		{
			// The backup folder is a sibling of the project file, for example "D:\Jobs\A.rvt"
			// backs up to "D:\Jobs\AI Backups\A 2024-05-01 143000.rvt".
			string folder = Path.Combine(Path.GetDirectoryName(projectPath), BackupFolderName);
			Directory.CreateDirectory(folder);

			string dest = Path.Combine(
				folder,
				Path.GetFileNameWithoutExtension(projectPath) + " " + now.ToString(StampFormat, CultureInfo.InvariantCulture) + ".rvt");

			File.Copy(projectPath, dest, overwrite: true);
			return dest;
		}

		/// <summary>
		/// Applies <see cref="BackupRetention.Keep" /> to the backups of <paramref name="baseName" /> in
		/// <paramref name="dir" />, deletes the rest, and returns the paths removed.
		/// </summary>
		internal static List<string> Prune(string dir, string baseName, DateTime now)
		{
			// The base name is escaped, so characters such as "(" or "+" in a title match
			// literally.
			Regex pattern = new Regex(
				"^" + Regex.Escape(baseName) + " (\\d{4}-\\d{2}-\\d{2} \\d{6})\\.rvt$",
				RegexOptions.IgnoreCase);

			Dictionary<DateTime, string> byStamp = new Dictionary<DateTime, string>();
			foreach (string file in Directory.GetFiles(dir, "*.rvt"))
			{
				Match match = pattern.Match(Path.GetFileName(file));
				if (!match.Success)
				{
					continue;   // only files named `{this model} yyyy-MM-dd HHmmss.rvt` are backups of it
				}

				// The stamp must also parse as a date; other files are left alone.
				DateTime stamp;
				if (DateTime.TryParseExact(match.Groups[1].Value, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp))
				{
					// Stamps are keyed to the second, so two files that parse to the same stamp
					// keep only the last one seen, and the earlier one is neither kept nor
					// deleted.
					byStamp[stamp] = file;
				}
			}

			// The new backup is stamped today, so the "latest of today" rule always keeps it.
			HashSet<DateTime> keep = BackupRetention.Keep(byStamp.Keys, now);
			List<string> removed = new List<string>();
			foreach (KeyValuePair<DateTime, string> entry in byStamp)
			{
				if (keep.Contains(entry.Key))
				{
					continue;
				}
				try
				{
					File.Delete(entry.Value);
					removed.Add(entry.Value);
				}
				catch (IOException)
				{
					// A backup that cannot be deleted now is retried on the next save.
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
			return removed;
		}
	}

	/// <summary>
	/// Which backups to keep, given how old they are: the scheme, as pure logic
	/// (kept free of the Revit and the file system so it can be tested on its own).
	/// </summary>
	internal static class BackupRetention
	{
		/// <summary>
		/// <para>Which of <paramref name="stamps" /> to keep, by age in days from <paramref name="now" />:</para>
		/// * Future dated: all of them.
		/// * Today: the latest, plus the first of each hour.
		/// * Yesterday: the first and the last of the day.
		/// * Up to a week ago: the first of each day.
		/// * Up to four weeks ago: the first of each week.
		/// * Older: none.
		/// </summary>
		internal static HashSet<DateTime> Keep(IEnumerable<DateTime> stamps, DateTime now)
		{
			HashSet<DateTime> keep = new HashSet<DateTime>();
			// One backup per week number, for the weekly range.
			Dictionary<int, DateTime> keptForWeek = new Dictionary<int, DateTime>();

			// Stamps in ascending order, grouped by day.
			foreach (IGrouping<DateTime, DateTime> day in stamps.OrderBy(t => t).GroupBy(t => t.Date))
			{
				// Age counts calendar days, so 23:59 yesterday has age 1 even a minute later.
				int age = (now.Date - day.Key).Days;
				List<DateTime> ofTheDay = day.ToList();

				if (age < 0)
				{
					// Future-dated stamps, for example after a clock change, are all kept rather
					// than judged.
					keep.UnionWith(ofTheDay);
				}
				else if (age == 0)
				{
					// Today: the latest, and the first of each hour.
					keep.Add(ofTheDay[ofTheDay.Count - 1]);

					// Days are walked in ascending order, so First() is the earliest stamp of each
					// hour.
					foreach (IGrouping<int, DateTime> hourly in ofTheDay.GroupBy(t => t.Hour))
					{
						keep.Add(hourly.First());
					}
				}
				else if (age == 1)
				{
					keep.Add(ofTheDay[0]);                  // first of the day
					keep.Add(ofTheDay[ofTheDay.Count - 1]); // last of the day
				}
				else if (age <= 7)
				{
					keep.Add(ofTheDay[0]);
				}
				else if (age <= 28)
				{
					// Days 8 to 28 old fall into weeks counted from the anchor, a Monday;
					// (day-anchor)/7 floored gives the same index for all seven days of that week.
					int week = (int)Math.Floor((day.Key - WeekAnchor).TotalDays / 7.0);
					if (!keptForWeek.ContainsKey(week))
					{
						// Days arrive oldest first, so the first stored entry is the week's
						// earliest backup.
						keptForWeek[week] = ofTheDay[0];    // the earliest of the week
					}
				}
			}

			keep.UnionWith(keptForWeek.Values);
			return keep;
		}

		// Weeks are counted from a fixed date, so a week is the same set of days on every save.
		private static readonly DateTime WeekAnchor = new DateTime(2001, 1, 1);
	}
}
