/// <summary>
/// Brush shapes with fixed integer values: square is 0, circle is 1.
/// </summary>
public enum BrushFormat
{
    SQUARE = 0,
    CIRCLE = 1
}
