/*
 * Carries the newly opened document to open handlers.
 */
using Eltador.Cad.Documents;

namespace Eltador.Rhino.Plugin.Documents
{
    public sealed class DocumentOpeningEventArgs : AsyncEventArgs
    {
        public ICadDocument Document { get; init; }
    }
}
