namespace Selravo.Atlas.Shared.Model;

// Builds a World.
public interface IWorldFactory
{
    World Create();
}
