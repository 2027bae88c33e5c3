// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Groups transactions: Assimilate keeps them as one, RollBack undoes them all.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private (int, int) mark;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, null)
        {
        }

        public TransactionGroup(Document document, string name)
        {
            this.document = document;
        }

        public TransactionStatus GetStatus() => status;

        public bool HasStarted() => status != TransactionStatus.Uninitialized;

        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        /// <summary>
        /// The name is dropped here, as the constructor drops it; Revit's TransactionGroup keeps
        /// its name, and Assimilate gives the merged undo entry that name.
        /// </summary>
        public TransactionStatus Start(string name)
        {
            return Start();
        }

        public TransactionStatus Start()
        {
            if (HasStarted()) throw new Exceptions.InvalidOperationException("The transaction group has already been started.");
            if (document.IsModifiable) throw new Exceptions.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            mark = document.Open(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate() => End(false, TransactionStatus.Committed);

        public TransactionStatus RollBack() => End(true, TransactionStatus.RolledBack);

        private TransactionStatus End(bool rollBack, TransactionStatus result)
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction group has not been started or has already ended.");
            document.Close(this, rollBack, mark);
            return status = result;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
