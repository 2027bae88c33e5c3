// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// The running session as commands and external events see it: the Application and the
    /// active UIDocument (set by the host or a test). PostCommand only queues the command in
    /// PostedCommands for the host; the host raises the events.
    /// </summary>
    public class UIApplication
    {
        private UIDocument _activeUIDocument;

        public UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; }

        public UIDocument ActiveUIDocument
        {
            get => _activeUIDocument;
            set
            {
                _activeUIDocument = value;
                if (value != null) value.Application = this;
            }
        }

        /// <summary>The stand-in host has no main window: a zero handle means no owner.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public Rectangle MainWindowExtents => throw new NotSupportedException("UIApplication.MainWindowExtents");

        public Queue<RevitCommandId> PostedCommands { get; } = new Queue<RevitCommandId>();

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        /// <summary>A document already open from that path is made active again; other files are opened.</summary>
        public UIDocument OpenAndActivateDocument(string fileName) =>
            Activate(Application.Documents.FirstOrDefault(d => d.PathName != "" && d.PathName == fileName)
                ?? Application.OpenDocumentFile(fileName));

        public UIDocument OpenAndActivateDocument(ModelPath modelPath, OpenOptions openOptions, bool detachAndPrompt) =>
            Activate(Application.OpenDocumentFile(modelPath, openOptions));

        private UIDocument Activate(Document document) =>
            ActiveUIDocument = ActiveUIDocument?.Document == document ? ActiveUIDocument : new UIDocument(document);

        public void PostCommand(RevitCommandId commandId) => PostedCommands.Enqueue(commandId);
    }
}
