using System;
using System.Collections.Generic;

namespace PDFPlusPlus.Helpers
{
    /// <summary>
    /// UndoRedo logic that is specific to the needs of redacting
    /// and translating within a PDFTron document.
    /// </summary>
    internal class UndeRedoLegalBinder
    {
        /// <summary>
        /// Signals to required items that an undo or redo operation is taking place.
        /// </summary>
        public bool UndoRedoInProces { get; set; }

        /// <summary>
        /// undo items to be processed.
        /// </summary>
        private Stack<UndoRedoItem> _Undo;

        /// <summary>
        /// all items that has been undone.
        /// </summary>
        private Stack<UndoRedoItem> _Redo;

        /// <summary>
        /// Get the item that will be undone next
        /// </summary>
        public UndoRedoItem Peek()
        {
            // Returns null instead of throwing when nothing can be undone.
            if (_Undo.Count > 0)
                return _Undo.Peek();
            return null;
        }

        /// <summary>
        /// Get the last item removed from the stack.
        /// </summary>
        public UndoRedoItem Pop()
        {
            // Stack.Pop throws InvalidOperationException on an empty stack, so check UndoCount
            // first. The item is not moved to the redo stack.
            return _Undo.Pop();
        }

        /// <summary>
        /// how many undo is currently available.
        /// </summary>
        public int UndoCount
        {
            get
            {
                return _Undo.Count;
            }
        }

        /// <summary>
        /// how many redo is currently available.
        /// </summary>
        public int RedoCount
        {
            get
            {
                return _Redo.Count;
            }
        }

        public UndeRedoLegalBinder()
        {
            Reset();
        }

        /// <summary>
        /// reset the urdo binder.
        /// </summary>
        public void Reset()
        {
            // Both stacks are replaced, so all undo and redo history is discarded.
            _Undo = new Stack<UndoRedoItem>();
            _Redo = new Stack<UndoRedoItem>();
        }

        /// <summary>
        /// Push an item that has taken place to the stack.
        /// </summary>
        /// <param name="item"></param>
        public void Push(UndoRedoItem item)
        {
            _Undo.Push(item);
            if (_Undo.Count > 10)
                _Undo.TrimExcess();
            // A new action makes the undone items unreachable, so redo history is dropped on every
            // push.
            _Redo.Clear();
        }

        /// <summary>
        /// invoke the undo action on the last action in the _Undo stack.
        /// </summary>
        public void Undo()
        {
            if (_Undo.Count > 0)
            {
                // Set for the duration of the action so that other code can tell the change comes
                // from undo or redo.
                UndoRedoInProces = true;
                UndoRedoItem item = _Undo.Pop();
                try
                {
                    item.UndoAction?.Invoke();
                    // Reached only if the action did not throw. An item whose action throws stays
                    // on the undo stack, and the exception goes to the caller. An item with no
                    // UndoAction still moves to redo.
                    _Redo.Push(item);
                }
                catch (Exception)
                {
                    _Undo.Push(item);
                    throw;
                }
                finally
                {
                    UndoRedoInProces = false;
                }
            }

        }

        /// <summary>
        /// Re-applies the most recently undone item and moves it back to the undo stack.
        /// </summary>
        public void Redo()
        {
            if (_Redo.Count > 0)
            {
                UndoRedoInProces = true;
                UndoRedoItem item = _Redo.Pop();
                // An item without a RedoAction is popped and discarded, not returned to the undo
                // stack.
                if (item.RedoAction != null)
                {
                    try
                    {
                        item.RedoAction?.Invoke();
                        // Pushed directly onto the stack rather than through Push, so the
                        // remaining redo items are kept.
                        _Undo.Push(item);
                    }
                    catch (Exception)
                    {
                        // The item stays on the redo stack, and the exception goes to the caller.
                        _Redo.Push(item);
                        UndoRedoInProces = false;
                        throw;
                    }
                }
                UndoRedoInProces = false;
            }
        }

    }
}
