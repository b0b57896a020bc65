/*
 * Renders a base texture through a colorize shader inside an offscreen SubViewport and returns the
 * result as its own ImageTexture. The viewport is parented to this node, one process frame is
 * awaited so it can draw, and then its image is copied and the viewport is freed.
 */
using Godot;
using System.Threading.Tasks;
using Godot.Bridge;

[ScriptPath("res://scripts/utils/IconMaker.cs")]
public partial class IconMaker : Node
{
    [Export] public Shader ColorizeShader;

    public async Task<Texture2D> MakeIcon(Texture2D baseTex, Color color)
    {
        if (baseTex == null)
            throw new System.Exception("Base texture is null.");

        var shader = ColorizeShader ?? GD.Load<Shader>("res://shaders/colorize_luma.gdshader");

        var vp = new SubViewport();
        var baseSize = baseTex.GetSize();
        
        vp.Size = new Vector2I((int)baseSize.X, (int)baseSize.Y);
        vp.TransparentBg = true;

        var sprite = new Sprite2D { Texture = baseTex, Centered = false };
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("color", color);
        sprite.Material = mat;

        vp.AddChild(sprite);
        AddChild(vp);

        // Without this wait the viewport has not drawn yet, so the captured image would lack the
        // tinted sprite.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        var tex = ImageTexture.CreateFromImage(vp.GetTexture().GetImage());
        vp.QueueFree();

        return tex;
    }
}
