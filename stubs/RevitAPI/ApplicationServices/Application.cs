// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// The host session: its open documents, the shared-parameter file setting and the document
    /// events. Documents are built in memory (new Document(...)); opening files needs Revit.
    /// </summary>
    public class Application
    {
        private readonly System.Collections.Generic.Dictionary<string, DefinitionFile> parameterFiles =
            new System.Collections.Generic.Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);

        public Application(string versionNumber)
        {
            VersionNumber = versionNumber;
            Create = new Creation.Application();
        }

        public string VersionNumber { get; }

        public string Username => Environment.UserName;

        public DocumentSet Documents { get; } = new DocumentSet();

        public Creation.Application Create { get; }

        /// <summary>No templates come with the stand-in.</summary>
        public string DefaultProjectTemplate => "";

        public string FamilyTemplatePath => "";

        /// <summary>The stand-in's curves have no minimum length beyond the point tolerance.</summary>
        public double ShortCurveTolerance => XYZ.Tolerance;

        public string SharedParametersFilename { get; set; } = "";

        /// <summary>
        /// The shared-parameter file named by SharedParametersFilename, or null when there is none.
        /// It is read once; groups and definitions created later live in memory with it. A
        /// backslash separates folders as it does for Revit on Windows.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            var path = SharedParametersFilename?.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            if (parameterFiles.TryGetValue(path, out var file)) return file;
            return parameterFiles[path] = DefinitionFile.Read(path);
        }

        public Document OpenDocumentFile(string fileName) => throw new NotSupportedException("Application.OpenDocumentFile");

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) => throw new NotSupportedException("Application.OpenDocumentFile");

        public Document NewProjectDocument(string templateFileName) => throw new NotSupportedException("Application.NewProjectDocument (reading a template)");

        public Document NewFamilyDocument(string templateFileName) => throw new NotSupportedException("Application.NewFamilyDocument (reading a family template)");

        internal void OnDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);

        internal void OnDocumentCreating(DocumentCreatingEventArgs e) => DocumentCreating?.Invoke(this, e);

        internal void OnDocumentCreated(DocumentCreatedEventArgs e) => DocumentCreated?.Invoke(this, e);

        internal void OnDocumentClosing(DocumentClosingEventArgs e) => DocumentClosing?.Invoke(this, e);

        internal void OnDocumentClosed(DocumentClosedEventArgs e) => DocumentClosed?.Invoke(this, e);

        public event EventHandler<DocumentCreatingEventArgs> DocumentCreating;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
    }
}
