// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>What an add-in sees of the session at startup: the version and the document events of the Application.</summary>
    public class ControlledApplication
    {
        /// <summary>
        /// Unlike Revit, whose ControlledApplication has no public constructor and reaches an
        /// add-in through UIControlledApplication, this stub can be built from a version string,
        /// which makes a new Application behind it.
        /// </summary>
        public ControlledApplication(string versionNumber) : this(new Application(versionNumber))
        {
        }

        public ControlledApplication(Application application)
        {
            Application = application;
        }

        internal Application Application { get; }

        public string VersionNumber => Application.VersionNumber;

        public event EventHandler<DocumentCreatingEventArgs> DocumentCreating { add => Application.DocumentCreating += value; remove => Application.DocumentCreating -= value; }
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated { add => Application.DocumentCreated += value; remove => Application.DocumentCreated -= value; }
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening { add => Application.DocumentOpening += value; remove => Application.DocumentOpening -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => Application.DocumentOpened += value; remove => Application.DocumentOpened -= value; }
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving { add => Application.DocumentSaving += value; remove => Application.DocumentSaving -= value; }
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs { add => Application.DocumentSavingAs += value; remove => Application.DocumentSavingAs -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => Application.DocumentClosing += value; remove => Application.DocumentClosing -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => Application.DocumentClosed += value; remove => Application.DocumentClosed -= value; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => Application.DocumentChanged += value; remove => Application.DocumentChanged -= value; }
    }
}
