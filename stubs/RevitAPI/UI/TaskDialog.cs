// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// No one is there to answer a dialog: it writes its title and texts to the console and
    /// returns its default result.
    /// </summary>
    public class TaskDialog
    {
        private readonly List<string> _commandLinks = new List<string>();

        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public string ExpandedContent { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogResult DefaultButton { get; set; }

        public bool TitleAutoPrefix { get; set; }

        public TaskDialogIcon MainIcon { get; set; }

        public string ExtraCheckBoxText { get; set; }

        /// <summary>No one ticks the box.</summary>
        public bool WasExtraCheckBoxChecked() => false;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent = null)
        {
            _commandLinks.Add(id + ": " + mainContent + (supportingContent == null ? "" : " (" + supportingContent + ")"));
        }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title);
            foreach (var text in new[] { MainInstruction, MainContent, ExpandedContent }.Concat(_commandLinks).Append(ExtraCheckBoxText))
            {
                if (!string.IsNullOrEmpty(text))
                    Console.WriteLine(text);
            }
            return DefaultButton;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, DefaultButton = TaskDialogResult.Close }.Show();
        }
    }
}
