/*
 * Lets an acid pixel dissolve ash, dirty, snow or wood when that material is the next pixel in its
 * chain, putting steam of the dissolved pixel's color in its place. Each successful dissolve also
 * has a one-in-two chance of using up the acid.
 */
using Godot;

namespace MagicPixelEngine;


public class AcidInteraction : IPixelInteraction
{
    public InteractionResult OnContact(MagicPixel actor, SlidingBuffer buffer, int x, int y)
    {
        // With no child, the material counts as AIR, which matches no case and returns Continue.
        var mat = actor.Child?.Data.Material ?? MaterialType.AIR;

        switch (mat) 
        {
            case MaterialType.ASH: 
            case MaterialType.DIRTY: 
            case MaterialType.SNOW:
            case MaterialType.WOOD:
            {

                // The color is saved before the destroy runs so the steam can take it on
                // afterwards.
                var colSave = actor.Child.Data.Color;
                var destroyAction = new DestroyAction(buffer, x, y, actor.Child);
                if (destroyAction.Execute() == ActionResult.Consumed)
                {
                    var steamPixel = MagicPixelFactory.Make(MaterialType.STEAM);
                    steamPixel.Data.Color = colSave;
                    PixelPlacer.TryPlace(steamPixel, buffer, x, y);

                    // Randomly consume the acid itself as well
                    if (GD.Randf() < 0.5f)
                    {
                        destroyAction = new DestroyAction(buffer, x, y, actor);
                        destroyAction.Execute();
                        // Consumed is returned only when the acid itself was destroyed.
                        return InteractionResult.Consumed;
                    }
                }
            }
                break;
        }

        return InteractionResult.Continue;
    }
}
