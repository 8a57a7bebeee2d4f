/*
 * Keeps undo and redo as two stacks of whole-canvas snapshots, each a list of cloned elements.
 * SaveState pushes the current canvas onto the undo stack and empties redo. Undo and Redo each
 * capture the current canvas onto the opposite stack and return the popped snapshot. Nothing here
 * changes the canvas, so the caller must put the returned elements back on it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MiniVectorDraw
{
    public class HistoryManager
    {
        /// <summary>
        /// Neither stack has a size limit, so every saved state keeps its clones alive until Clear.
        /// </summary>
        private Stack<List<FrameworkElement>> _undoStack = new();
        private Stack<List<FrameworkElement>> _redoStack = new();

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        // Capture l'état complet du Canvas (Backup)
        public void SaveState(Canvas canvas)
        {
            var snapshot = CaptureSnapshot(canvas);
            _undoStack.Push(snapshot);
            // A new action invalidates any redo history.
            _redoStack.Clear(); // On efface le Redo si on fait une nouvelle action
        }

        // Restaure l'état
        public List<FrameworkElement>? Undo(Canvas currentCanvas)
        {
            // Returns null when there is nothing to undo, and the redo stack is then left
            // untouched.
            if (_undoStack.Count == 0) return null;

            // On sauvegarde l'état actuel pour pouvoir Refaire (Redo)
            _redoStack.Push(CaptureSnapshot(currentCanvas));

            // On retourne l'état précédent
            return _undoStack.Pop();
        }

        public List<FrameworkElement>? Redo(Canvas currentCanvas)
        {
            if (_redoStack.Count == 0) return null;

            // On sauvegarde l'état actuel pour pouvoir Annuler (Undo)
            _undoStack.Push(CaptureSnapshot(currentCanvas));

            // On retourne l'état suivant
            return _redoStack.Pop();
        }

        /// <summary>
        /// Prend une photo de tous les objets actuels du canvas
        /// </summary>
        private List<FrameworkElement> CaptureSnapshot(Canvas canvas)
        {
            var snapshot = new List<FrameworkElement>();

            // The foreach cast requires every child to be a FrameworkElement; any other UIElement
            // child throws InvalidCastException. Text boxes, elements tagged "UI" and the element
            // named BACKGROUND never enter a snapshot.
            foreach (FrameworkElement child in canvas.Children)
            {
                // On ignore les éléments temporaires (zones de saisie, éléments d'interface)
                if (child is TextBox) continue;
                if (child.Tag?.ToString() == "UI") continue;
                // On ignore l'élément de fond
                if (child.Name == "BACKGROUND") continue;

                // On clone l'objet pour figer son état (position, couleur, texte...)
                var clone = ElementHelper.CloneElement(child);
                // Children for which ElementHelper.CloneElement returns null are dropped from the
                // snapshot without notice.
                if (clone != null)
                {
                    // On nettoie les effets visuels (Glow) de la sélection
                    clone.Effect = null;
                    snapshot.Add(clone);
                }
            }
            return snapshot;
        }

        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }
    }
}
