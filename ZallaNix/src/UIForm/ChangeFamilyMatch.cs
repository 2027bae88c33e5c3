/*
 * Works out which graphic choice a placed family instance corresponds to, using data stored on the
 * instance. Groups compare by Id alone, and choices compare by group plus display name, so lists
 * and selectors treat items with equal keys as the same entry. Match reads Graphic_File from the
 * instance's device info and uses Graphic_GroupId to narrow its first search. If neither lookup
 * finds the file, it falls back to matching the family name against a candidate's File.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace ZallaNix.UIForm
{
    public sealed class GraphicGroupVM
    {
        public int Id;
        public string Name;

        public override string ToString() => Name;

        /// <summary>
        /// Equality and hashing use only Id, so two groups with different Names but the same Id are
        /// equal.
        /// </summary>
        public override bool Equals(object obj) => obj is GraphicGroupVM o && o.Id == Id;
        public override int GetHashCode() => Id;
    }

    public sealed class GraphicChoiceVM
    {
        public string Name;
        public string File;
        public int GroupId;

        public override string ToString() => Name;

        /// <summary>
        /// Equality ignores File: two choices in the same group with the same Name are equal even
        /// when their files differ.
        /// </summary>
        public override bool Equals(object obj) => obj is GraphicChoiceVM o && o.GroupId == GroupId && o.Name == Name;
        public override int GetHashCode() => (GroupId, Name).GetHashCode();
    }

    public static class ChangeFamilyMatch
    {
        /// <summary>Saved Graphic_File when tagged, looked up first in the graphics of its saved Graphic_GroupId, then in the scan candidates; else the family name.</summary>
        public static GraphicChoiceVM Match(
            FamilyInstance fi,
            Func<int, IReadOnlyList<GraphicChoiceVM>> graphicsForGroupId,
            IReadOnlyList<GraphicChoiceVM> scanCandidates)
        {
            if (fi == null) return null;
            string family = fi.Symbol.FamilyName;
            DMElementInfo info = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

            if (info.TryGetString("Graphic_File", out string file))
            {
                if (info.TryGetInt("Graphic_GroupId", out int gid))
                {
                    IReadOnlyList<GraphicChoiceVM> pool = graphicsForGroupId(gid);
                    // pool may be null when the lookup has nothing for this id; the
                    // null-conditional then yields null and the search moves on to the scan
                    // candidates.
                    GraphicChoiceVM gMatch = pool?.FirstOrDefault(o => o.File == file);
                    if (gMatch != null) return gMatch;
                }

                GraphicChoiceVM cMatch = scanCandidates.FirstOrDefault(o => o.File == file);
                if (cMatch != null) return cMatch;
            }

            // Reached when no Graphic_File is stored or neither search found it; the family name
            // is compared with File, not Name, and null comes back when nothing matches.
            return scanCandidates.FirstOrDefault(o => o.File == family);
        }
    }
}
