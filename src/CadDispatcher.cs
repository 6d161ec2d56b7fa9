/*
 * Runs work on the dispatcher thread captured at construction and returns tasks that complete once
 * the queued delegate has run on that thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Eltador.Cad;
using Eltador.Threading;
using Unity;

namespace Eltador.Rhino.Plugin
{
    public class CadDispatcher : ICadDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public CadDispatcher()
        {
            // CurrentDispatcher belongs to the thread that calls it, so this object must be
            // created on the thread that should run the queued work.
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Task InvokeAsync(Action action)
        {
            return _dispatcher.InvokeAsync(action).Task;
        }

        public Task<T> InvokeAsync<T>(Func<T> action)
        {
            return _dispatcher.InvokeAsync(action).Task;
        }

        /// <summary>
        /// The source argument is ignored, and both of these overloads forward to the plain
        /// InvokeAsync overloads.
        /// </summary>
        public Task InvokeAsync(Action action, DispatchSource source)
        {
            return InvokeAsync(action);
        }

        public Task<T> InvokeAsync<T>(Func<T> action, DispatchSource source)
        {
            return InvokeAsync(action);
        }

        public bool CheckAccess()
        {
            return _dispatcher.CheckAccess();
        }
    }
}
