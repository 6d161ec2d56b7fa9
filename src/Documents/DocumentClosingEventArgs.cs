/*
 * Carries the document that is about to be closed to handlers.
 */
using Eltador.Cad.Documents;

namespace Eltador.Rhino.Plugin.Documents
{
    public sealed class DocumentClosingEventArgs : AsyncEventArgs
    {
        public ICadDocument Document { get; init; }
    }
}
