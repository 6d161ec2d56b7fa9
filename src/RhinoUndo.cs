/*
 * Wraps changes to a Rhino document in named undo records, so that a change or a group of changes
 * undoes as one step. Every helper opens the record with BeginUndoRecord and closes it in a
 * finally block, so the record is ended even when the change throws. The overloads differ in what
 * surrounds the change: exception handlers and cleanup callbacks, a custom undo event that runs a
 * callback on undo and redo, or the render content change bracket that material edits use.
 */
using System;
using Eltador.Rhino.Plugin.Materials;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin
{
    public static class RhinoUndo
    {
        /// <summary>
        /// Returns one of three things. It gives the change's result, or default(T) when change is
        /// null. When the change throws, it returns the handler's result; with no handler, the
        /// exception is rethrown after the record is ended. doFinally runs after the record is
        /// closed.
        /// </summary>
        public static T ExecuteWithUndo<T>(RhinoDoc document, string undoText, Func<T>? change,
            Func<Exception, T>? handleException = null, Action? doFinally = null)
        {
            var undoRecord = document.BeginUndoRecord(undoText);
            try
            {
                return change != null ? change.Invoke() : default;
            }
            catch (Exception e)
            {
                if (handleException == null)
                    throw;

                return handleException.Invoke(e);
            }
            finally
            {
                document.EndUndoRecord(undoRecord);
                doFinally?.Invoke();
            }
        }

        public static T ExecuteWithUndo<T>(RhinoDoc document, string name, Func<T> action, Action? onClosing,
            Action? onUndoRedo)
        {
            var undoRecord = document.BeginUndoRecord(name);
            try
            {
                // The event is registered while the record is open, so it belongs to this step,
                // and undoing the step calls OnUndoRedo.
                if (onUndoRedo != null)
                    document.AddCustomUndoEvent(name, OnUndoRedo);
                return action.Invoke();
            }
            finally
            {
                // Unlike the other overloads, the closing callback runs before the record is
                // ended, so anything it changes is part of this undo step.
                onClosing?.Invoke();
                document.EndUndoRecord(undoRecord);
            }

            void OnUndoRedo(object sender, global::Rhino.Commands.CustomUndoEventArgs e)
            {
                onUndoRedo.Invoke();
                // Adding the handler again from within makes the redo of this step call it too.
                e.Document.AddCustomUndoEvent(name, OnUndoRedo);
            }
        }

        public static void ExecuteWithUndo(RhinoDoc document, string undoText, Action change,
            Action<Exception>? handleException = null, Action? doFinally = null)
        {
            var undoRecord = document.BeginUndoRecord(undoText);
            try
            {
                change.Invoke();
            }
            catch (Exception e)
            {
                if (handleException == null)
                    throw;

                handleException.Invoke(e);
            }
            finally
            {
                document.EndUndoRecord(undoRecord);
                doFinally?.Invoke();
            }
        }

        public static void ExecuteWithUndo(RhinoDoc document, EltadorRenderMaterial toBeChanged, string undoText,
            Action change)
        {
            var undoRecord = document.BeginUndoRecord(undoText);
            // The helper is told about the material before any edit, and BeginChange groups the
            // edits. The finally block closes them in reverse order and ends the record last.
            ContentUndoHelper undoHelper = document.CreateUndoHelper(undoText);
            undoHelper.ModifyContent(toBeChanged);
            toBeChanged.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                change.Invoke();
            }
            finally
            {
                toBeChanged.EndChange();
                undoHelper.Dispose();
                document.EndUndoRecord(undoRecord);
            }
        }

        public static EltadorRenderMaterial CreateMaterialWithUndo(RhinoDoc document, string undoText,
            Action<EltadorRenderMaterial> change)
        {
            var undoRecord = document.BeginUndoRecord(undoText);
            // The material is created inside the open record, so its creation shares the undo step
            // with the edits made by change.
            var material = (EltadorRenderMaterial)RenderContent.Create(typeof(EltadorRenderMaterial),
                RenderContent.ShowContentChooserFlags.None, document);
            material.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                change.Invoke(material);
            }
            finally
            {
                material.EndChange();
                document.EndUndoRecord(undoRecord);
            }

            return material;
        }
    }
}
