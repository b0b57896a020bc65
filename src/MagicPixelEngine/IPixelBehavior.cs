namespace MagicPixelEngine
{
    /// <summary>
    /// A behaviour a pixel holds in MagicPixel.Behaviors; UpdatePixelState runs it as an
    /// IContinuousBehavior or an IActionBehavior.
    /// </summary>
    public interface IPixelBehavior
    {
    }
}
