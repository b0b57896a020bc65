/*
 * Draws a dark pie wedge over the whole control that shrinks clockwise from the top to show a
 * cooldown counting down. Start sets the duration and turns on per-frame processing. _Process adds
 * up elapsed time and queues redraws until the duration has passed, then calls Stop, which hides
 * the control and turns processing off. _Draw reads the shared elapsed and duration fields to draw
 * the remaining wedge.
 */
using Godot;

public partial class PieCooldownOverlay : Control
{
    [Export(PropertyHint.Range, "0.1,10,0.1")] public float DefaultDuration = 2.0f;
    [Export] public bool DebugFlashOnStart = true; // Briefly show a gray overlay on Start() to verify visibility

    private float _elapsed = 0.0f;
    private float _duration = 0.0f;
    private bool _running = false;
    private float _debugFlashLeft = 0.0f;

    public override void _Ready()
    {
        // Ignoring the mouse keeps the overlay from taking input meant for the controls beneath
        // it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Full-rect anchors with zero offsets stretch the overlay to fill its parent.
        AnchorLeft = 0; AnchorTop = 0; AnchorRight = 1; AnchorBottom = 1;
        OffsetLeft = 0; OffsetTop = 0; OffsetRight = 0; OffsetBottom = 0;
        ZIndex = 1000;
        ZAsRelative = false; // 適用canvas坐標，保持在最上層
        Visible = false;
        SetProcess(false);
        // Center and radius come from the size, so a resize needs a redraw.
        Resized += () => QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_running)
        {
            _elapsed += (float)delta;
            if (_elapsed >= _duration)
            {
                // Returns at once so a finished cooldown queues no further redraws.
                Stop();
                return;
            }
            else
            {
                QueueRedraw();
            }
        }
        // 除錯閃爍：覆蓋整個矩形並很快淡出
        if (_debugFlashLeft > 0f)
        {
            _debugFlashLeft -= (float)delta;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        if (_debugFlashLeft > 0f)
        {
            var rectAll = GetRect();
            DrawRect(rectAll, new Color(0.5f, 0.5f, 0.5f, 0.6f), true);
        }

        if (!_running) return;
        var rect = GetRect();
        var center = rect.Size * 0.5f;
        // The 1 px inset keeps the circle just inside the rect edge.
        var radius = Mathf.Min(rect.Size.X, rect.Size.Y) * 0.5f - 1f;

        // 背景遮罩（輕微）
        DrawRect(rect, new Color(0, 0, 0, 0.18f), true);

        // 扇形（自頂部順時針扣掉）
        float progress = Mathf.Clamp(_elapsed / Mathf.Max(0.001f, _duration), 0f, 1f);
        float remain = Mathf.Pi * 2f * (1f - progress); // 剩餘角度（弧度）
        // With 2 s total and 0.5 s elapsed, progress is 0.25, remain is 1.5π, and this gives 48
        // segments, never fewer than 8.
        int segments = Mathf.Max(8, Mathf.RoundToInt(64f * (remain / (2f * Mathf.Pi))));
        Color maskColor = new Color(0, 0, 0, 0.6f);

        float startAngle = -Mathf.Pi * 0.5f; // 從頂部開始
        float step = remain / segments;
        for (int i = 0; i < segments; i++)
        {
            float a0 = startAngle + i * step;
            float a1 = startAngle + (i + 1) * step;
            var p0 = center;
            var p1 = center + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * radius;
            var p2 = center + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * radius;
            // Each slice is one triangle fanned out from the center.
            DrawPrimitive(new Vector2[] { p0, p1, p2 }, new Color[] { maskColor, maskColor, maskColor }, null);
        }
    }

    public void Start(float duration = -1.0f)
    {
        // A non-positive duration, including the default -1, falls back to DefaultDuration.
        _duration = duration > 0f ? duration : DefaultDuration;
        _elapsed = 0.0f;
        _running = true;
        Visible = true;
        SetProcess(true);
        if (DebugFlashOnStart)
        {
            _debugFlashLeft = 0.2f;
        }
        QueueRedraw();
    }

    public void Stop()
    {
        _running = false;
        _elapsed = 0.0f;
        Visible = false;
        SetProcess(false);
        QueueRedraw();
    }
}
