using System.Diagnostics.CodeAnalysis;

namespace MagicPixelEngine
{
    public enum ActionType
    {
        None,
        Destroy,
        Mutate,
        Swap,
        Blend,
        JoinAsParent,
        JoinAsChild
    }

    public enum ActionResult
    {
        /// <summary>
        /// Continue lets stepping go on; Stop ends a move before counting it as acted.
        /// </summary>
        Continue,
        Stop,
        Consumed,   // action executed and pixel is adjacent — pixel reacts, but falling stops
    }

    public interface IAction
    {
        ActionResult Execute();
    }
}
