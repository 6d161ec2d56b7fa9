/*
 * Wraps edits to, and creation of, Eltador render materials in Rhino undo records so each counts
 * as one undoable step. Both methods open a document undo record, bracket the caller's delegate
 * with BeginChange/EndChange on the material, and close everything in a finally block even if the
 * delegate throws.
 */
using Rhino;
using Rhino.Render;
using System;

namespace Eltador.Rhino.Plugin.Materials
{
    /// <summary>
    /// Provides helpers with respect to undo/redo functionality on modifying materials.
    /// </summary>

    public static class RhinoUndo
    {
        public static void ExecuteMaterialModificationWithUndo(RhinoDoc document, EltadorRenderMaterial toBeChanged, string undoText, Action change)
        {
            // This record number must reach EndUndoRecord so every step below closes as one undo
            // step.
            uint undoRecord = document.BeginUndoRecord(undoText);
            ContentUndoHelper undoHelper = document.CreateUndoHelper(undoText);
            // Registers the material before the delegate runs, so its prior state is captured for
            // undo.
            undoHelper.ModifyContent(toBeChanged);
            toBeChanged.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                change();
            }
            finally
            {
                // Closes in reverse order of opening: change bracket, then helper, then record.
                toBeChanged.EndChange();
                undoHelper.Dispose();
                document.EndUndoRecord(undoRecord);
            }
        }

        public static EltadorRenderMaterial CreateMaterialWithUndo(
            RhinoDoc document,
            string undoText,
            Action<EltadorRenderMaterial> change)
        {
            uint undoRecord = document.BeginUndoRecord(undoText);
            // The cast expects Create to return an EltadorRenderMaterial attached to document.
            var newMaterial = (EltadorRenderMaterial)RenderContent.Create(
                typeof(EltadorRenderMaterial),
                RenderContent.ShowContentChooserFlags.None,
                document);
            newMaterial.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                change(newMaterial);
            }
            finally
            {
                newMaterial.EndChange();
                document.EndUndoRecord(undoRecord);
            }

            return newMaterial;
        }
    }
}
