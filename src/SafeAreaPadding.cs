/*
 * Pads a MarginContainer so its children stay clear of the display's unsafe edges on Android. On
 * other platforms, _Ready applies the exported base margins unchanged. On Android, it converts the
 * safe-area rectangle from screen pixels into viewport units and, for each side, uses the larger
 * of that inset and the base margin.
 */
using Godot;

public partial class SafeAreaPadding : MarginContainer
{
    [Export] public int BaseLeft = 15;
    [Export] public int BaseTop;
    [Export] public int BaseRight;
    [Export] public int BaseBottom;

    public override void _Ready()
    {
        if (OS.GetName() != "Android")
        {
            // Apply defaults on other platforms
            ApplyMargins(BaseLeft, BaseTop, BaseRight, BaseBottom);
            return;
        }

        // Get safe area (pixels)
        Rect2 safeArea = DisplayServer.GetDisplaySafeArea();
        Vector2I screenSize = DisplayServer.ScreenGetSize();

        // Compute scale from screen to viewport
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        // This is the viewport-to-screen ratio: for example, a 540-wide viewport on a 1080-pixel
        // screen gives 0.5, halving each inset.
        float scaleX = viewportSize.X / screenSize.X;
        float scaleY = viewportSize.Y / screenSize.Y;

        // Convert safe area to UI space
        int safeLeft = Mathf.RoundToInt(safeArea.Position.X * scaleX);
        int safeTop = Mathf.RoundToInt(safeArea.Position.Y * scaleY);
        // The right inset is the gap between the safe area's right edge and the screen edge. For
        // example, screen width 1080 with safe X 0 and width 1000 leaves 80 pixels before scaling.
        int safeRight = Mathf.RoundToInt((screenSize.X - (safeArea.Position.X + safeArea.Size.X)) * scaleX);
        int safeBottom = Mathf.RoundToInt((screenSize.Y - (safeArea.Position.Y + safeArea.Size.Y)) * scaleY);

        ApplyMargins(Mathf.Max(BaseLeft, safeLeft), Mathf.Max(BaseTop, safeTop), Mathf.Max(BaseRight, safeRight), Mathf.Max(BaseBottom, safeBottom));
    }

    private void ApplyMargins(int left, int top, int right, int bottom)
    {
        AddThemeConstantOverride("margin_left", left);
        AddThemeConstantOverride("margin_top", top);
        AddThemeConstantOverride("margin_right", right);
        AddThemeConstantOverride("margin_bottom", bottom);
    }
}
