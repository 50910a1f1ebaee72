using System;

namespace PDFPlusPlus.Helpers
{
    public enum UndoActionType
    {
        AddItem,
        MoveItem,
        RemoveItem,
        SetValue
    }

    /// <summary>
    /// One step of the legal binder's undo history.
    /// </summary>
    public class UndoRedoItem
    {
        public Action UndoAction { get; set; }
        public Action RedoAction { get; set; }
    }
}
