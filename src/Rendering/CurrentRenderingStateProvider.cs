/*
 * Holds the single current rendering state and raises CurrentStateChanged, with the old and new
 * values, whenever a different state is assigned.
 */
using System;

namespace Eltador.Rhino.Plugin.Rendering;

public class CurrentRenderingStateProvider
{
    #region Public Events

    public event EventHandler<RenderingStateChangedEventArgs>? CurrentStateChanged;

    #endregion Public Events

    #region Public Properties

    public RenderingState CurrentState
    {
        get
        {
            return _currentState;
        }
        set
        {
            // Records compare by value, so assigning an equal copy raises no event. The field is
            // updated before the event, so handlers that read CurrentState see the new value.
            if (value != _currentState)
            {
                var oldState = _currentState;
                _currentState = value;
                CurrentStateChanged?.Invoke(this, new RenderingStateChangedEventArgs(oldState, _currentState));
            }
        }
    }

    #endregion Public Properties

    #region Private Fields

    private RenderingState _currentState = new RenderingState
    {
        AreLiveUpdatesRequested = true,
        AreLiveUpdatesPossible = true
    };

    #endregion Private Fields
}
