/*
 * Holds one mutable bool inside a reference type, so it can be shared and changed as an object.
 */
namespace MagicPixelEngine;

public class BoolWrapper
{
    public bool Value;
}
