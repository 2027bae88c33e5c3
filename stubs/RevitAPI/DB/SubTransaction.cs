// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A part of an open transaction that can be rolled back on its own.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private (int, int) mark;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document)
        {
            this.document = document;
        }

        public TransactionStatus GetStatus() => status;

        public bool HasStarted() => status != TransactionStatus.Uninitialized;

        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (HasStarted()) throw new Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            if (!document.IsModifiable) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            mark = document.Open(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(false, TransactionStatus.Committed);

        public TransactionStatus RollBack() => End(true, TransactionStatus.RolledBack);

        private TransactionStatus End(bool rollBack, TransactionStatus result)
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started or has already ended.");
            document.Close(this, rollBack, mark);
            return status = result;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
