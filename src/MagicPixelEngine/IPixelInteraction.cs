namespace MagicPixelEngine
{
    /// <summary>
    /// Result of a pixel interaction check
    /// </summary>
    public enum InteractionResult
    {
        /// <summary>
        /// Allow pixel to continue — it can interact with other pixels too.
        /// Used for behaviors like Blood that slow-descend but still remove what they touch.
        /// </summary>
        Continue,

        /// <summary>
        /// Stop pixel — no further contact interactions with other pixels.
        /// Used for behaviors like Flame that must not pass through solid pixels.
        /// </summary>
        Stop,

        /// <summary>
        /// Stop pixel — Interaction occurred, preventing further movement in this step sequence.
        /// Differs from Stop in that it primarily comes from Produce/Mutate actions where the
        /// interaction already fully resolved.
        /// </summary>
        Consumed
    }

   
    /// <summary>
    /// Interaction check on contact and before moving.
    /// This defines how a pixel interacts with other materials.
    /// </summary>
    public interface IPixelInteraction
    {
        /// <summary>
        /// Called when a pixel contacts any other material,
        /// before or instead of attempting a movement action.
        /// </summary>
        /// <param name="actor">The Pixel performing the action</param>
        /// <param name="buffer">The simulation Buffer to modify</param>
        /// <param name="x">Cell X position</param>
        /// <param name="y">Cell Y position</param>
        InteractionResult OnContact(
            MagicPixel actor,
            SlidingBuffer buffer,
            int x,
            int y);
    }
}
