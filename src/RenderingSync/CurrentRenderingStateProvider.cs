/*
 * Holds the live rendering state and raises CurrentStateChanged with the previous and the new
 * state whenever a different value is assigned.
 */
using System;
using Eltador.Rhino.Plugin.Commands;

namespace Eltador.Rhino.Plugin.RenderingSync
{
    public class CurrentRenderingStateProvider
    {
        /// <summary>
        /// Starts with live updates both requested and possible.
        /// </summary>
        private RenderingState _currentState = new RenderingState
        {
            AreLiveUpdatesRequested = true, AreLiveUpdatesPossible = true
        };

        public RenderingState CurrentState
        {
            get => _currentState;
            set
            {
                // Assigning a value that is not different under != raises nothing.
                if (value != _currentState)
                {
                    var previousState = _currentState;
                    _currentState = value;
                    CurrentStateChanged?.Invoke(this, new RenderingStateChangedEventArgs(previousState, _currentState));
                }
            }
        }

        public event EventHandler<RenderingStateChangedEventArgs> CurrentStateChanged;
    }
}
