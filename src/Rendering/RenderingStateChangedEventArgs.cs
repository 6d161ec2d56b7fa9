/*
 * Event data pairing the state before and after a change; the provider creates it only when the
 * two states differ.
 */
using System;

namespace Eltador.Rhino.Plugin.Rendering;

public class RenderingStateChangedEventArgs : EventArgs
{
    #region Public Constructors

    public RenderingStateChangedEventArgs(RenderingState oldState, RenderingState newState)
    {
        OldState = oldState;
        NewState = newState;
    }


    #endregion Public Constructors

    #region Public Properties

    public RenderingState OldState { get; }

    public RenderingState NewState { get; }

    #endregion Public Properties
}
