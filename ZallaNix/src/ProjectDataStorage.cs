/*
 * Finds the DataStorage elements in a Revit document that carry the data lists schema and, when
 * several copies exist, settles which one the document uses. FindCandidates gathers the usable
 * copies with their version numbers and authorship, and Order and Choose rank them newest first.
 * Resolve takes a clearly newest copy, asks the user through a task dialog, or defers, and stores
 * the decision in the static Choice map keyed by the document's hash code. Pick and MarkSuperseded
 * read that map, so Resolve must run first for them to honor a user's choice. ElementsCarryingData
 * and CheckoutIntoCache collect other data-carrying elements and check them out in workshared
 * documents.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    // Project data lists are DataStorage elements that carry the data lists schema.
    public static class ProjectDataStorage
    {
        // Set on copies that were replaced by the chosen one; FindCandidates skips them.
        public const string SupersededKey = "bSupersededDataStorage";

        /// <summary>
        /// One copy of the project data with the values used to rank it and to describe it in the
        /// prompt.
        /// </summary>
        public class Candidate
        {
            public DataStorage Storage;
            /// <summary>
            /// Read from the iVersion field of the version schema entity, or 0 when the storage has
            /// no such entity.
            /// </summary>
            public int SchemaVersion;
            /// <summary>
            /// Comes from the element info's own iVersion value, separate from the schema version
            /// above.
            /// </summary>
            public int SettingsVersion;
            public string ProjectVersion = "";
            public string ProjectBuild = "";
            /// <summary>
            /// Stays empty unless the document is workshared and the worksharing tooltip lookup
            /// succeeds.
            /// </summary>
            public string Creator = "";
            public string LastChangedBy = "";
        }

        public static List<Candidate> FindCandidates(Document doc)
        {
            var candidatesList = new List<Candidate>();
            var dataListSchema = ElectricalSchemas.GetDataListsSchema();
            var versionSchema = ElectricalSchemas.GetVersionSchema();

            var dataStorageCollector = new FilteredElementCollector(doc);
            dataStorageCollector.OfClass(typeof(DataStorage));

            foreach (DataStorage ds in dataStorageCollector.ToElements())
            {
                if (ds == null || !ds.IsValidObject) continue;
                // Only storages that actually hold a data lists entity count as copies.
                if (!ds.GetEntity(dataListSchema).IsValid()) continue;

                DMElementInfo el = ElementInfo.GetElementInfoReadOnly(ds);
                // Storages whose element info has the User flag set, or that were already marked
                // as replaced, are never offered as candidates.
                if (el.GetBool("User")) continue;
                if (el.GetBool(SupersededKey)) continue;

                var candidate = new Candidate();
                candidate.Storage = ds;

                Entity entity = ds.GetEntity(versionSchema);
                // Missing version entities rank as schema 0, so any copy with a recorded version
                // sorts ahead of them.
                candidate.SchemaVersion = entity.IsValid() ? entity.Get<int>(versionSchema.GetField("iVersion")) : 0;
                candidate.SettingsVersion = el.GetInt("iVersion");
                candidate.ProjectVersion = el.GetString("sProjectVersion");
                candidate.ProjectBuild = el.GetString("sProjectBuild");
                if (doc.IsWorkshared)
                {
                    // Authorship is only for display, so a failed tooltip lookup is ignored and
                    // the copy is still added with blank names.
                    try
                    {
                        var tooltipInfo = WorksharingUtils.GetWorksharingTooltipInfo(doc, ds.Id);
                        candidate.Creator = tooltipInfo.Creator ?? "";
                        candidate.LastChangedBy = tooltipInfo.LastChangedBy ?? "";
                    }
                    catch (System.Exception)
                    {
                    }
                }

                candidatesList.Add(candidate);
            }

            return candidatesList;
        }

        // Newest first: higher schema, then higher settings, then the highest element id wins.
        // bClear is set when every other copy is strictly older than the chosen one.
        public static Candidate Choose(List<Candidate> candidates, out bool bClear)
        {
            var ordered = Order(candidates);
            // For example, with copies at 3/5 and 3/4, the 3/5 copy is first and is strictly newer
            // in settings, so bClear is true. A second copy at 2/6 makes bClear false because its
            // settings are higher, and a second 3/5 copy makes it false because neither number is
            // lower.
            Candidate best = ordered[0];
            bClear = ordered.Skip(1).All(c => c.SchemaVersion <= best.SchemaVersion &&
                c.SettingsVersion <= best.SettingsVersion &&
                (c.SchemaVersion < best.SchemaVersion || c.SettingsVersion < best.SettingsVersion));
            return best;
        }

        private static List<Candidate> Order(List<Candidate> candidates)
        {
            // The element id is the last tie-break, so copies with equal versions still come out
            // in a fixed order.
            return candidates
                .OrderByDescending(c => c.SchemaVersion)
                .ThenByDescending(c => c.SettingsVersion)
                .ThenByDescending(c => c.Storage.Id.GetIntValue())
                .ToList();
        }

        // Use the storage chosen for this document if it is still a candidate, otherwise the best guess.
        public static DataStorage Pick(Document doc, List<Candidate> candidates)
        {
            // A single copy needs no decision and is returned without consulting Choice.
            if (candidates.Count == 1) return candidates[0].Storage;

            ElementId idChosen;
            if (Choice.TryGetValue(doc.GetHashCode(), out idChosen))
            {
                // A remembered choice is honored only while that storage is still among the
                // candidates; otherwise the ranking decides.
                Candidate chosen = candidates.FirstOrDefault(c => c.Storage.Id == idChosen);
                if (chosen != null) return chosen.Storage;
            }

            bool bClear;
            return Choose(candidates, out bClear).Storage;
        }

        // Settle which project data storage this document will use.
        //
        // Returns false while undecided: when no copy is clearly the newest and either prompting
        // is not allowed or the user cancelled. Once settled, the choice is kept for the document
        // and the cached document data storage is cleared so it is rebuilt from the chosen copy.
        public static bool Resolve(Document doc, bool bAllowPrompt)
        {
            List<Candidate> candidates;
            try
            {
                // If the scan fails, or there are fewer than two copies, there is nothing to
                // settle and the document proceeds as resolved.
                candidates = FindCandidates(doc);
            }
            catch (System.Exception)
            {
                return true;
            }
            if (candidates.Count < 2) return true;

            int key = doc.GetHashCode();
            ElementId idChosen;
            // A remembered choice that is still present means an earlier call already settled this
            // document.
            if (Choice.TryGetValue(key, out idChosen) && candidates.Any(c => c.Storage.Id == idChosen)) return true;

            bool bClear;
            Candidate best = Choose(candidates, out bClear);

            Candidate chosen = null;
            string sResolution;
            if (bClear)
            {
                chosen = best;
                sResolution = "auto";
            }
            else if (!bAllowPrompt)
            {
                // Without permission to prompt and with no clear winner, nothing is chosen and the
                // method reports false below.
                sResolution = "deferred";
            }
            else
            {
                chosen = Prompt(candidates);
                sResolution = chosen != null ? "user" : "cancelled";
            }

            // Report each document and resolution only once.
            if (Logged.Add(key.ToString() + "|" + sResolution))
            {
                // Each log key joins the hash and the resolution, such as "42|deferred", so a
                // later "user" outcome for the same document is still reported once.
                var props = new Segment.Model.Properties();
                props["candidate_count"] = candidates.Count;
                props["resolution"] = sResolution;
                // Lists every copy newest first as schema/settings pairs, for example "3/5, 3/4,
                // 2/6".
                props["versions"] = string.Join(", ", Order(candidates).Select(c => c.SchemaVersion.ToString() + "/" + c.SettingsVersion.ToString()));
                if (chosen != null)
                {
                    props["chosen_versions"] = chosen.SchemaVersion.ToString() + "/" + chosen.SettingsVersion.ToString();
                    // True when the user, or the automatic path, picked the same copy the ranking
                    // put first.
                    props["chosen_is_best_guess"] = chosen == best;
                }

                DMAnalytics.TrackNotice("duplicate_project_data", props);
            }

            // A null choice only happens on the deferred or cancelled paths, where bClear is
            // false, so this returns false.
            if (chosen == null) return bClear;

            Choice[key] = chosen.Storage.Id;
            // The cached document data storage may have been built from another copy, so it is
            // dropped to be rebuilt from the chosen one.
            ElementInfo.ClearDocumentDataStorage(doc);
            return true;
        }

        // Asks the user which copy to keep, showing up to four of them as command links.
        // Returns null when the user cancels.
        private static Candidate Prompt(List<Candidate> candidates)
        {
            var ordered = Order(candidates);
            // Only four command links are available, so just the four newest copies are offered.
            var shown = ordered.Take(4).ToList();

            var dialog = new TaskDialog("ElectroBIM");
            dialog.TitleAutoPrefix = false;
            dialog.MainInstruction = "This project has more than one copy of its ElectroBIM data.";
            dialog.MainContent =
                "ElectroBIM found " + candidates.Count + " copies and cannot tell which one is current. Using the wrong " +
                "one can reset this project's options and repeat old upgrades over current data.\n\n" +
                "Choose the copy to keep. The others are marked as replaced, not deleted.\n\n" +
                "If you are not sure, press Cancel and contact DorleRa support before running any " +
                "ElectroBIM commands in this project.";
            if (ordered.Count > shown.Count)
            {
                // With six copies, for example, this adds that 2 older copies are not listed.
                dialog.MainContent += "\n\n" + (ordered.Count - shown.Count) + " older copies are not listed and will be marked as replaced.";
            }

            var links = new[] { TaskDialogCommandLinkId.CommandLink1, TaskDialogCommandLinkId.CommandLink2, TaskDialogCommandLinkId.CommandLink3, TaskDialogCommandLinkId.CommandLink4 };
            var results = new[] { TaskDialogResult.CommandLink1, TaskDialogResult.CommandLink2, TaskDialogResult.CommandLink3, TaskDialogResult.CommandLink4 };
            for (int i = 0; i < shown.Count; i++)
            {
                dialog.AddCommandLink(links[i], DescribeTitle(shown[i]), DescribeDetail(shown[i]));
            }

            // The expanded section lists every copy, including those beyond the four shown, with
            // id, versions and authorship.
            dialog.ExpandedContent = "For DorleRa support:\n" + string.Join("\n", ordered.Select(c =>
                "Element " + c.Storage.Id.GetIntValue() + ": schema " + c.SchemaVersion + ", settings " + c.SettingsVersion +
                ", " + c.ProjectVersion + " " + c.ProjectBuild + ", created by " + c.Creator + ", last changed by " + c.LastChangedBy));
            dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
            dialog.DefaultButton = TaskDialogResult.Cancel;

            TaskDialogResult result = dialog.Show();
            // The command link result at index i maps back to shown[i]; Cancel or any other result
            // falls through to null.
            for (int i = 0; i < shown.Count; i++)
            {
                if (result == results[i]) return shown[i];
            }

            return null;
        }

        private static string DescribeTitle(Candidate c)
        {
            // For schema 3, settings 5 and no recorded project version, the title reads "No
            // version recorded (data version 3.5)".
            string sWhen = c.ProjectVersion != "" ? "Last updated by " + c.ProjectVersion : "No version recorded";
            return sWhen + " (data version " + c.SchemaVersion + "." + c.SettingsVersion + ")";
        }

        private static string DescribeDetail(Candidate c)
        {
            var parts = new List<string>();
            // Empty names are left out, but the element id is always included so the copy can be
            // told apart.
            if (c.Creator != "") parts.Add("Created by " + c.Creator);
            if (c.LastChangedBy != "") parts.Add("last changed by " + c.LastChangedBy);
            parts.Add("element " + c.Storage.Id.GetIntValue());
            return string.Join(", ", parts);
        }

        // Marks every candidate other than the chosen one as replaced by it.
        public static void MarkSuperseded(Document doc)
        {
            ElementId idChosen;
            // Without a stored choice for this document there is nothing to mark.
            if (!Choice.TryGetValue(doc.GetHashCode(), out idChosen)) return;
            List<Candidate> candidates = FindCandidates(doc);
            // Marking is skipped if the chosen storage is no longer found, so no copy gets flagged
            // against a missing one.
            if (candidates.Count < 2 || !candidates.Any(c => c.Storage.Id == idChosen)) return;

            foreach (Candidate c in candidates.Where(c => c.Storage.Id != idChosen))
            {
                DMElementInfo el = ElementInfo.GetElementInfoReadOnly(c.Storage);
                // Setting this flag makes FindCandidates skip the copy from then on; the id of the
                // chosen copy and the current local date in year-month-day form are recorded
                // beside it.
                el.SetBool(SupersededKey, true);
                el.SetString("sSupersededBy", idChosen.GetIntValue().ToString());
                el.SetString("sSupersededDate", System.DateTime.Now.ToString("yyyy-MM-dd"));
                el.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// Both maps are static and shared across documents; this class never removes entries from
        /// either.
        /// </summary>
        private static Dictionary<int, ElementId> Choice = new Dictionary<int, ElementId>();
        private static HashSet<string> Logged = new HashSet<string>();

        // Elements other than DataStorage that carry data lists, plus the document data storage.
        public static System.Collections.Generic.HashSet<ElementId> ElementsCarryingData(Document doc)
        {
            var ids = new System.Collections.Generic.HashSet<ElementId>();

            var dataListCollector = new FilteredElementCollector(doc);
            // The filter matches any element carrying the data lists schema, so DataStorage copies
            // are excluded in the loop below.
            dataListCollector.WherePasses(new ExtensibleStorageFilter(ElectricalSchemas.GetDataListsSchema().GUID));
            foreach (Element e in dataListCollector.ToElements())
            {
                if (e is DataStorage) continue;
                ids.Add(e.Id);
            }

            // The document data storage is added even though it is a DataStorage, so it is checked
            // out together with the other elements.
            ids.Add(ElementInfo.GetDocumentDataStorage(doc).Id);
            return ids;
        }

        // Checks out the elements in chunks of 1000 and records in the cache which ones are now owned.
        public static void CheckoutIntoCache(Document doc, System.Collections.Generic.IEnumerable<ElementId> ids)
        {
            if (!doc.IsWorkshared) return;
            // Without a workshared document or an existing cache, there is nothing to check out or
            // record.
            if (DMUtil.cache_elementCheckedout == null) return;

            var idList = ids.ToList();
            for (int iChunk = 0; iChunk < idList.Count; iChunk += 1000)
            {
                // For 2500 ids the chunks cover 0 to 999, 1000 to 1999, and 2000 to 2499, the last
                // holding min(1000, 500) ids.
                var idChunk = idList.GetRange(iChunk, System.Math.Min(1000, idList.Count - iChunk));

                System.Collections.Generic.ICollection<ElementId> idsOwned;
                try
                {
                    idsOwned = WorksharingUtils.CheckoutElements(doc, idChunk);
                }
                catch (System.Exception eUpgrade)
                {
                    // A failed chunk is logged and skipped.
                    DMCommand.LogHandledException("Upgrade Checkout: Chunk", eUpgrade);
                    // Ids in a failed chunk keep whatever cache value they had before.
                    continue;
                }

                var ownedSet = new System.Collections.Generic.HashSet<ElementId>(idsOwned);
                foreach (ElementId id in idChunk)
                {
                    // Each id in the chunk is recorded as true if the checkout returned it and
                    // false otherwise.
                    DMUtil.cache_elementCheckedout[id.GetIntValue()] = ownedSet.Contains(id);
                }
            }
        }
    }
}
