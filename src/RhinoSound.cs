/*
 * Reports that auralization is not supported and declares the event for sound source placement
 * requests.
 */
using System;
using Eltador.Cad.Sounds;

namespace Eltador.Rhino.Plugin
{
    public class RhinoSound : ICadSound
    {
        public bool IsAuralizationSupported => false;

        public event EventHandler<SoundSourcePlacementRequestedEventArgs> SoundSourcePlacementRequested;
    }
}
