// Stand-in for PDFTron's pdftron.SDF: SDFDoc's save options and the UndoManager, whose snapshots are
// saved copies of the document with its modified flag; and pdftron.Common.PDFNetException.
using pdftron.PDF;
using System;
using System.Collections.Generic;

namespace pdftron.SDF
{
    public class SDFDoc
    {
        [Flags]
        public enum SaveOptions
        {
            e_incremental = 1,
            e_remove_unused = 2,
            e_linearized = 4
        }
    }

    public class UndoManager : IDisposable
    {
        private readonly PDFDoc doc;
        private readonly Stack<(byte[] bytes, bool modified)> snapshots = new Stack<(byte[], bool)>();

        internal UndoManager(PDFDoc doc)
        {
            this.doc = doc;
        }

        public void TakeSnapshot()
        {
            snapshots.Push((doc.ToBytes(), doc.IsModified()));
        }

        public bool CanUndo()
        {
            return snapshots.Count > 0;
        }

        /// <summary>
        /// Undo here restores a whole saved copy and returns nothing, whereas PDFTron's Undo
        /// returns a ResultSnapshot.
        /// </summary>
        public void Undo()
        {
            if (snapshots.Count > 0)
            {
                var snapshot = snapshots.Pop();
                doc.Reload(snapshot.bytes, snapshot.modified);
            }
        }

        public void DiscardAllSnapshots()
        {
            snapshots.Clear();
        }

        public void Dispose()
        {
            snapshots.Clear();
        }
    }
}

namespace pdftron.Common
{
    public class PDFNetException : Exception
    {
        public PDFNetException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
