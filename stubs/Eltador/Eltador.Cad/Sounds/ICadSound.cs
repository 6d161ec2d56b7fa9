// Stand-in for the product's sound contract (Eltador.Cad.Sounds.ICadSound).
namespace Eltador.Cad.Sounds;

public interface ICadSound
{
    bool IsAuralizationSupported { get; }

    event EventHandler<SoundSourcePlacementRequestedEventArgs> SoundSourcePlacementRequested;
}

public class SoundSourcePlacementRequestedEventArgs : EventArgs
{
}
