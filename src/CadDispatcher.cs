using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Eltador.Cad;
using Unity;

namespace Eltador.Rhino.Plugin
{
    public class CadDispatcher : ICadDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public CadDispatcher()
        {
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

        public bool CheckAccess()
        {
            return _dispatcher.CheckAccess();
        }
    }
}
