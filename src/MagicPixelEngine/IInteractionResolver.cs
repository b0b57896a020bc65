/*
 * Contract that chooses an ActionType for an actor pixel acting on a target pixel.
 */
namespace MagicPixelEngine
{
    public interface IInteractionResolver
    {
        ActionType Resolve(MagicPixel actor, MagicPixel target);
    }
}
