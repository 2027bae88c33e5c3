// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The unit of change of a document: one at a time per document. Commit keeps the changes and
    /// raises DocumentChanged; RollBack (or disposing a started transaction) undoes them.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        /// <summary>
        /// These options are only stored: End never reads them and runs no failure processing, so
        /// Commit here returns Committed, unlike Revit, where Commit checks for failures under
        /// these options and can return RolledBack or Pending.
        /// </summary>
        private FailureHandlingOptions failureHandlingOptions = new FailureHandlingOptions();
        private (int, int) mark;
        private string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, null)
        {
        }

        public Transaction(Document document, string name)
        {
            this.document = document;
            this.name = name;
        }

        public string GetName() => name;

        public void SetName(string name) => this.name = name;

        public TransactionStatus GetStatus() => status;

        public bool HasStarted() => status != TransactionStatus.Uninitialized;

        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public FailureHandlingOptions GetFailureHandlingOptions() => failureHandlingOptions;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureHandlingOptions = options;

        public TransactionStatus Start(string name)
        {
            this.name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (HasStarted()) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(name)) throw new Exceptions.InvalidOperationException("A transaction needs a name to start.");
            if (document.IsModifiable) throw new Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            mark = document.Open(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(false, TransactionStatus.Committed);

        public TransactionStatus RollBack() => End(true, TransactionStatus.RolledBack);

        private TransactionStatus End(bool rollBack, TransactionStatus result)
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started or has already ended.");
            if (!rollBack) document.RunUpdaters(mark);
            document.Close(this, rollBack, mark);
            return status = result;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
