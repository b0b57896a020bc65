using Godot;
using System.Runtime.CompilerServices; // Opt: inlining

namespace MagicPixelEngine
{
    /// <summary>
    /// Owns the CPU-side colour and attribute byte buffers for the whole simulation grid and
    /// uploads them as two RGBA8 textures; the colour texture is the target's main texture and the
    /// attribute texture feeds the shader.
    /// </summary>
    public sealed class PixelRenderer
    {
        // --- Texturas para o shader (somente ambiente) ---
        private readonly Texture2D _dirtyTex;
        /// <summary>
        /// Width and height are clamped to at least 1 and set to 1 when loading fails, so the
        /// tiling modulo in PackAttributesForCell never divides by zero.
        /// </summary>
        private readonly int _dirtyTexW, _dirtyTexH;

        private readonly Texture2D _woodTex;
        private readonly int _woodTexW, _woodTexH;

        private readonly Texture2D _rockTex;
        private readonly int _rockTexW, _rockTexH;

        private readonly Texture2D _iceTex;
        private readonly int _iceTexW, _iceTexH;

        private readonly Texture2D _metalTex;

        private readonly int _metalTexW, _metalTexH;

        // --- Dependências ---
        private readonly SlidingBuffer _buffer;
        private readonly DirtyPixelTracker _tracker;
        private readonly Shader _fragmentShader;

        // --- Buffers/garantias de resource ---
        private byte[] _colorBytes;

        private byte[] _attrBytes;
        private Image _imgColor;
        private Image _imgAttr;
        private ImageTexture _texColor;
        private ImageTexture _texAttr;

        // --- Alvos (opcionais) ---
        private Sprite2D _targetSprite;

        private TextureRect _targetRect;

        // --- Tamanho atual da simulação (sincronizado) ---
        private int _w, _h;

        /// <summary>
        /// Loads the shader and the five material textures once; a texture that fails to load
        /// leaves its field null and its size at 1x1 rather than throwing.
        /// </summary>
        public PixelRenderer(SlidingBuffer buffer, DirtyPixelTracker tracker)
        {
            _buffer = buffer;
            _tracker = tracker;

            _fragmentShader = GD.Load<Shader>("res://shaders/FragmentParticle.gdshader");

            // Carrega as texturas
            _dirtyTex = GD.Load<Texture2D>("res://art/textures/element_textures/dirty.png");
            if (_dirtyTex is not null)
            {
                var size = _dirtyTex.GetSize();
                _dirtyTexW = Mathf.Max(1, Mathf.RoundToInt(size.X));
                _dirtyTexH = Mathf.Max(1, Mathf.RoundToInt(size.Y));
            }
            else
            {
                GD.PushError("dirty_tex não carregou.");
                _dirtyTexW = _dirtyTexH = 1;
            }

            _woodTex = GD.Load<Texture2D>("res://art/textures/element_textures/wood.png");
            if (_woodTex is not null)
            {
                var size = _woodTex.GetSize();
                _woodTexW = Mathf.Max(1, Mathf.RoundToInt(size.X));
                _woodTexH = Mathf.Max(1, Mathf.RoundToInt(size.Y));
            }
            else
            {
                GD.PushError("wood_tex não carregou.");
                _woodTexW = _woodTexH = 1;
            }

            _rockTex = GD.Load<Texture2D>("res://art/textures/element_textures/rock.png");
            if (_rockTex is not null)
            {
                var size = _rockTex.GetSize();
                _rockTexW = Mathf.Max(1, Mathf.RoundToInt(size.X));
                _rockTexH = Mathf.Max(1, Mathf.RoundToInt(size.Y));
            }
            else
            {
                GD.PushError("rock_tex não carregou.");
                _rockTexW = _rockTexH = 1;
            }

            _iceTex = GD.Load<Texture2D>("res://art/textures/element_textures/ice.png");
            if (_iceTex is not null)
            {
                var size = _iceTex.GetSize();
                _iceTexW = Mathf.Max(1, Mathf.RoundToInt(size.X));
                _iceTexH = Mathf.Max(1, Mathf.RoundToInt(size.Y));
            }
            else
            {
                GD.PushError("ice_tex não carregou.");
                _iceTexW = _iceTexH = 1;
            }

            _metalTex = GD.Load<Texture2D>("res://art/textures/element_textures/metal2.png");
            if (_metalTex is not null)
            {
                var size = _metalTex.GetSize();
                _metalTexW = Mathf.Max(1, Mathf.RoundToInt(size.X));
                _metalTexH = Mathf.Max(1, Mathf.RoundToInt(size.Y));
            }
            else
            {
                GD.PushError("metal_tex não carregou.");
                _metalTexW = _metalTexH = 1;
            }
        }

        /// <summary>Anexa a um Sprite2D e liga o shader por fragmento.</summary>
        public void AttachTarget(Sprite2D targetSprite)
        {
            _targetSprite = targetSprite;
            TryAttachMaterial();
        }

        /// <summary>Anexa a um TextureRect e liga o shader por fragmento.</summary>
        public void AttachTarget(TextureRect targetRect)
        {
            _targetRect = targetRect;
            TryAttachMaterial();
        }

        /// <summary>Renderiza apenas os pixels sujos para aumentar a performance.</summary>
        public void RenderDirtyPixels()
        {
            // Must run before the tracker callback because it may reallocate the byte arrays when
            // the simulation size changes; the indexes below assume arrays of _w * _h * 4.
            EnsureResourcesAndSize();

            // Copied into locals so the lambda converts indexes with the size fixed for this pass.
            int w = _w, h = _h;

            // processa SSD do tracker
            _tracker.ProcessAndClear(i =>
            {
                // The tracker hands out the buffer's indexes, world coordinates masked to rows of
                // 512 cells: with the origin at 0, i = 1030 is world (6, 2). The window cell with
                // that index is drawn; cells outside the w x h screen are not.
                int x = _buffer.Origin.originX + ((i - _buffer.Origin.originX) & Globals.FragmentMask);
                int y = _buffer.Origin.originY + (((i >> Globals.FragmentShift) - _buffer.Origin.originY) & Globals.FragmentMask);
                if ((uint)x >= (uint)w || (uint)y >= (uint)h)
                    return;

                // lê célula
                ref readonly Cell c = ref _buffer.At(x, y);

                // calcula cor final (igual ao seu código)
                Color color = CalculatePixelColor(c);

                // --- PACK DOS ATRIBUTOS (props) ---
                PackAttributesForCell(in c, /*worldX*/ x, /*worldY*/ y, out var attr);

                // Each pixel takes 4 bytes in both buffers, so the same offset is used for colour
                // and attributes.
                int idx = (y * w + x) << 2; // *4
                byte r8 = ToByte(color.R);
                byte g8 = ToByte(color.G);
                byte b8 = ToByte(color.B);
                byte a8 = ToByte(color.A);

                _colorBytes[idx + 0] = r8;
                _colorBytes[idx + 1] = g8;
                _colorBytes[idx + 2] = b8;
                _colorBytes[idx + 3] = a8;

                // base RGBA para attr (magra)
                byte ar = ToByte(attr.R);
                byte ag = ToByte(attr.G);
                byte ab = ToByte(attr.B);
                byte aa = ToByte(attr.A);

                _attrBytes[idx + 0] = ar;
                _attrBytes[idx + 1] = ag;
                _attrBytes[idx + 2] = ab;
                _attrBytes[idx + 3] = aa;
            });
        }

        /// <summary>
        /// Atualiza TODAS as texturas com os buffers da frame atual (usar sempre que o buffer de pixels for alterado).
        /// </summary>
        public void UpdateTextures()
        {
            // Uploads the full buffers, not just dirty cells; bytes written by RenderDirtyPixels
            // only reach the GPU after this call.
            EnsureResourcesAndSize();
            _imgColor.SetData(_w, _h, false, Image.Format.Rgba8, _colorBytes);
            _imgAttr.SetData(_w, _h, false, Image.Format.Rgba8, _attrBytes);
            _texColor.Update(_imgColor);
            _texAttr.Update(_imgAttr);
        }

        // --- Helpers/infra ---

        private void EnsureResourcesAndSize()
        {
            int sw = Globals.SimulationWidth, sh = Globals.SimulationHeight;

            // A zero size counts as uninitialised, so the first call always allocates even when
            // the simulation size is also zero.
            bool needRes = _imgColor == null || _imgAttr == null || _texColor == null || _texAttr == null ||
                           _colorBytes == null || _attrBytes == null || _w == 0 || _h == 0;

            // A size change drops all previous pixel bytes; the new arrays start zeroed while the
            // images are filled with the empty colour and transparent attributes.
            bool resized = !needRes && (sw != _w || sh != _h);

            if (needRes || resized)
            {
                _w = sw; _h = sh;
                _colorBytes = new byte[_w * _h * 4];
                _attrBytes = new byte[_w * _h * 4];

                _imgColor = Image.CreateEmpty(_w, _h, false, Image.Format.Rgba8);
                _imgAttr = Image.CreateEmpty(_w, _h, false, Image.Format.Rgba8);

                // Fundos iniciais
                _imgColor.Fill(Globals.EMPTY_COLOUR);
                _imgAttr.Fill(new Color(0, 0, 0, 0));

                // An existing texture gets the new image in place rather than being replaced, so
                // materials that already reference it keep working; SetImage also takes a new size.
                if (_texColor == null) _texColor = ImageTexture.CreateFromImage(_imgColor); else _texColor.SetImage(_imgColor);
                if (_texAttr == null) _texAttr = ImageTexture.CreateFromImage(_imgAttr); else _texAttr.SetImage(_imgAttr);

                // Re-binds the targets so they use the texture and parameters built for the new
                // size.
                TryAttachMaterial();
            }
        }

        private void TryAttachMaterial()
        {
            // Attaching before the first render is allowed; this returns early and
            // EnsureResourcesAndSize binds the targets once textures exist.
            if (_texColor is null || _texAttr is null) return;
            if (_targetSprite is not null)
            {
                _targetSprite.Texture = _texColor;
                // Nearest filtering keeps each simulation cell a sharp texel instead of blending
                // neighbours.
                _targetSprite.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;

                // Reuses a ShaderMaterial already on the target and only swaps its shader, so
                // other parameters set on it are kept.
                var mat = _targetSprite.Material as ShaderMaterial ?? new ShaderMaterial();
                if (mat.Shader != _fragmentShader) mat.Shader = _fragmentShader;

                mat.SetShaderParameter("attr_tex", _texAttr);
                mat.SetShaderParameter("dirty_tex", _dirtyTex);
                // Material ids are passed as ints so the shader can compare them with the id the
                // attribute red channel carries.
                mat.SetShaderParameter("dirty_id", (int)MaterialType.DIRTY);

                mat.SetShaderParameter("wood_tex", _woodTex);
                mat.SetShaderParameter("wood_id", (int)MaterialType.WOOD);

                mat.SetShaderParameter("rock_tex", _rockTex);
                mat.SetShaderParameter("rock_id", (int)MaterialType.ROCK);

                mat.SetShaderParameter("ice_tex", _iceTex);
                mat.SetShaderParameter("ice_id", (int)MaterialType.ICE);

                mat.SetShaderParameter("metal_tex", _metalTex);
                mat.SetShaderParameter("metal_id", (int)MaterialType.METAL);

                _targetSprite.Material = mat;
            }

            if (_targetRect is not null)
            {
                _targetRect.Texture = _texColor;
                _targetRect.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                // Scale stretch plus IgnoreSize let the rect be any size while drawing the whole
                // grid texture.
                _targetRect.StretchMode = TextureRect.StretchModeEnum.Scale;
                _targetRect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;

                var mat = _targetRect.Material as ShaderMaterial ?? new ShaderMaterial();
                if (mat.Shader != _fragmentShader) mat.Shader = _fragmentShader;

                mat.SetShaderParameter("attr_tex", _texAttr);
                mat.SetShaderParameter("dirty_tex", _dirtyTex);
                mat.SetShaderParameter("dirty_id",  (int)MaterialType.DIRTY);

                mat.SetShaderParameter("wood_tex", _woodTex);
                mat.SetShaderParameter("wood_id", (int)MaterialType.WOOD);

                mat.SetShaderParameter("rock_tex", _rockTex);
                mat.SetShaderParameter("rock_id", (int)MaterialType.ROCK);

                mat.SetShaderParameter("ice_tex", _iceTex);
                mat.SetShaderParameter("ice_id", (int)MaterialType.ICE);

                mat.SetShaderParameter("metal_tex", _metalTex);
                mat.SetShaderParameter("metal_id", (int)MaterialType.METAL);

                _targetRect.Material = mat;
            }
        }

        /// <summary>Calcula a cor final de um pixel considerando alpha e overdraw opcional.</summary>
        private Color CalculatePixelColor(in Cell cell)
        {
            // Empty cells skip overdraw entirely and always take the shared empty colour.
            if (cell.IsEmpty) return Globals.EMPTY_COLOUR;

            Color col = cell.Pixel.Data.Color;
            // A fully opaque top pixel hides everything under it, so the child chain is not
            // walked.
            if (col.A >= 1.0f) return col;

            float alpha = col.A;
            // Front-to-back compositing down the child chain: each layer adds its colour weighted
            // by the coverage still left, stopping once alpha reaches 1. Example: top alpha 0.5
            // and child alpha 0.6 give contrib 0.3 and total coverage 0.8.
            for (var overdraw = cell.Pixel.Child; overdraw is not null && alpha < 1f; overdraw = overdraw.Child)
            {
                var overdrawAlpha = overdraw.Data.Color.A;
                // Fully transparent layers add nothing and would leave alpha unchanged, so they
                // are skipped.
                if (overdrawAlpha <= 0f) continue;

                float contrib = overdrawAlpha * (1f - alpha);
                col.R += overdraw.Data.Color.R * contrib;
                col.G += overdraw.Data.Color.G * contrib;
                col.B += overdraw.Data.Color.B * contrib;
                alpha += contrib;
            }
            // Only the colour channels are accumulated; the returned alpha stays the top pixel's
            // alpha, not the summed coverage.
            return col;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PackAttributesForCell(
    in Cell cell,
    int worldX, int worldY,
    out Color outAttr)
        {
            // 1) material base e categoria
            var mat = cell.GetMaterial();
            // Category and base effect flags come from the material; the pixel's own flags below
            // can only add effects, never clear them.
            MaterialShading.ToCategoryAndFlags(mat, out var cat, out var fx);

            var src = cell.Pixel;

            // 2) efeitos ambientais do core (se existirem)
            if (src != null)
            {
                if ((src.Data.Flags & (uint)PixelFlags.IsWet) != 0) fx |= MatFx.Wet;
                if ((src.Data.Flags & (uint)PixelFlags.IsBurnt) != 0) fx |= MatFx.Burnt;       // ainda está tostado
                if ((src.Data.Flags & (uint)PixelFlags.NoTexture) != 0) fx |= MatFx.NoTexture;       // ignora textura
            }

            // 3) temperatura / idade base (se o core tiver, usa aqui)
            float temp01 = MagicPixelDataAdapter.GetTemperature01(src); // 0..1 (0 frio, 1 quente)
            float age01 = MagicPixelDataAdapter.GetAge01(src);          // 0..1 (0 novo, 1 velho)
            bool emissive = MagicPixelDataAdapter.IsEmissive(src);

            // 5) hash estável para micro-variações (scintillação / flicker)
            float h01 = Hash01(worldX, worldY); // 0..1 determinístico

            // sp = campo principal (tom quente/frio ou “força local”)
            // ep = campo extra (umidade, sparkle, flicker etc.)
            float sp = temp01;  // default: 0..1 usando temperatura normalizada
            // Defaults apply to categories with no case below: temperature in sp and position
            // noise in ep.
            float ep = h01;     // default: ruído pra quebrar padrão

            // 6) remapear sp/ep por categoria
            switch (cat)
            {
                case MatCat.Liquid:
                    // água:
                    // previsível: mais quente = mais quente mesmo.
                    // ep: mistura ruído + idade, só pra água não virar "cobrinha psicodélica"
                    sp = temp01;
                    ep = Mix(h01, age01, 0.25f);
                    break;

                case MatCat.Fire:
                    // fogo:
                    // sp = intensidade do fogo
                    // ep = idade para flicker
                    sp = temp01; // deve refletir “quão forte está queimando”
                    ep = Mix(h01, age01, 0.5f);
                    // se tiver o bit emissivo no core, reforça:
                    if (emissive)
                        fx |= MatFx.Emissive;
                    break;

                case MatCat.Vapor:
                    // vapor:
                    // mais leve/esparso = um pouco mais “frio”
                    // inverte age01 porque velho = mais denso, mas estamos lendo como pressão/peso
                    sp = 1f - age01;
                    ep = h01;
                    break;

                case MatCat.Powder:
                    // areia/pó:
                    // frio = mais solto -> mais alpha no shader
                    // quente = “incrustado” -> quase opaco
                    sp = 1f - temp01;
                    ep = h01;
                    break;

                case MatCat.Ice:
                    // gelo:
                    // ficar “duro” quando frio
                    sp = Saturate(1f - temp01);
                    ep = h01;
                    fx |= MatFx.Sparkle; // brilho hologramático do seu shader
                    break;
            }

            // 7) OVERRIDE ESPECIAL pra efeitos que interpretam ep como UV / máscara

            // wet: ep = contador de molhado, sp fica só mascarando posição na textura
            bool epSetExternally = false;

            // Wet takes priority over burnt for ep; both read WetnessCounter scaled from 0..255 to
            // 0..1, e.g. 128 gives about 0.5.
            if ((fx & MatFx.Wet) != 0 && src != null)
            {
                ep = src.Data.WetnessCounter / 255.0f;
                epSetExternally = true;
            }
            // burnt: ep = “quão queimado”, também lemos do WetnessCounter nessa lógica de porting
            else if ((fx & MatFx.Burnt) != 0 && src != null)
            {
                ep = src.Data.WetnessCounter / 255.0f;
                epSetExternally = true;
            }

            // textura de terra / madeira / pedra / gelo / metal
            bool hasTex =
                (mat == MaterialType.DIRTY && _dirtyTexW > 0 && _dirtyTexH > 0) ||
                (mat == MaterialType.WOOD && _woodTexW > 0 && _woodTexH > 0) ||
                (mat == MaterialType.ROCK && _rockTexW > 0 && _rockTexH > 0) ||
                (mat == MaterialType.ICE && _iceTexW > 0 && _iceTexH > 0) ||
                (mat == MaterialType.METAL && _metalTexW > 0 && _metalTexH > 0);

            // Textured materials replace sp with the tiled U coordinate whatever the category set,
            // and the V coordinate goes to ep unless wet or burnt already claimed it.
            if (hasTex)
            {
                float u, v;

                if (mat == MaterialType.DIRTY)
                {
                    // The modulo tiles the texture every texture-width cells: with width 64,
                    // worldX 70 gives u = 6/64. The negative fix-up only matters for negative
                    // coordinates, where C# % returns a negative remainder.
                    u = (worldX % _dirtyTexW) / (float)_dirtyTexW;
                    if (u < 0.0f) u += 1.0f;

                    v = (worldY % _dirtyTexH) / (float)_dirtyTexH;
                    if (v < 0.0f) v += 1.0f;
                }
                else if (mat == MaterialType.WOOD)
                {
                    u = (worldX % _woodTexW) / (float)_woodTexW;
                    if (u < 0.0f) u += 1.0f;

                    v = (worldY % _woodTexH) / (float)_woodTexH;
                    if (v < 0.0f) v += 1.0f;
                }
                else if (mat == MaterialType.ROCK)
                {
                    u = (worldX % _rockTexW) / (float)_rockTexW;
                    if (u < 0.0f) u += 1.0f;

                    v = (worldY % _rockTexH) / (float)_rockTexH;
                    if (v < 0.0f) v += 1.0f;
                }
                else if (mat == MaterialType.ICE)
                {
                    u = (worldX % _iceTexW) / (float)_iceTexW;
                    if (u < 0.0f) u += 1.0f;

                    v = (worldY % _iceTexH) / (float)_iceTexH;
                    if (v < 0.0f) v += 1.0f;
                }
                else
                {
                    u = (worldX % _metalTexW) / (float)_metalTexW;
                    if (u < 0.0f) u += 1.0f;

                    v = (worldY % _metalTexH) / (float)_metalTexH;
                    if (v < 0.0f) v += 1.0f;
                }

                // o shader usa sp como U
                sp = u;

                // v continua indo para ep se não for controlado por wet/burnt
                if (!epSetExternally)
                    ep = v;
            }

            // 8) flags empacotadas em fp (green) -> cada bit representa um efeito do shader
            int flags = 0;
            // Bit positions must match what the shader decodes from the packed byte.
            if ((fx & MatFx.Burnt) != 0) flags |= 1;  // bit0
            if ((fx & MatFx.Wet) != 0) flags |= 2;    // bit1
            if ((fx & MatFx.NoTexture) != 0) flags |= 4; // bit2

            // 9) cat/flags quantizados 0..31
            // "cat" é a categoria física (agua, areia, fogo, gelo)
            // por agora estamos usando pra wet/ burnt / no  textura
            byte catByte = (byte)((int)cat & 7);      // categoria 0..7
            byte flagByte = (byte)(flags & 31);      // flags 0..31
            byte packed8 = (byte)(catByte | (flagByte << 3));

            float fp = packed8 / 255.0f; // vai pro .B do attr

            // 10) attr final escrito na textura attr
            outAttr = new Color(
                (byte)mat / 255.0f, // R: material (0..1, por cima de 255)
                sp,      // G: sp (temp/height/força/flow)
                ep,      // B: ep (flicker/age/wet mask/sparkle etc.)
                fp       // A: cat+flags embaralhados (packed8)
            );
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte ToByte(float v)
        {
            // Clamps before scaling so out-of-range floats cannot wrap in the byte cast; the + 0.5
            // rounds to nearest.
            if (v <= 0f) return 0;
            if (v >= 1f) return 255;
            return (byte)(v * 255f + 0.5f);
        }

        // Hash/noise determinístico barato pra estabilidade
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Hash01(int x, int y)
        {
            unchecked
            {
                // Integer overflow is intended here; unchecked keeps it wrapping so the same
                // coordinates always give the same value.
                int h = x * 374761393 + y * 668265263;
                h = (h ^ (h >>> 13)) * 1274126177;
                // Keeps the low 24 bits and divides by their maximum, giving 0..1 inclusive.
                return (uint)(h & 0x00FFFFFF) / 16777215f;
            }
        }

        public void ClearScreen(Color? bg = null)
        {
            EnsureResourcesAndSize();

            Color fill = bg ?? Globals.EMPTY_COLOUR;

            // preenche color
            FillColorBytes(_colorBytes, _w, _h, fill);

            // zera attr (custom neutra), pra evitar leak de shader anterior
            System.Array.Clear(_attrBytes, 0, _attrBytes.Length);

            // sobe pras texturas
            _imgColor.SetData(_w, _h, false, Image.Format.Rgba8, _colorBytes);
            _imgAttr.SetData(_w, _h, false, Image.Format.Rgba8, _attrBytes);
            _texColor.Update(_imgColor);
            _texAttr.Update(_imgAttr);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void FillColorBytes(byte[] dst, int w, int h, Color c)
        {
            byte r = ToByte(c.R), g = ToByte(c.G), b = ToByte(c.B), a = ToByte(c.A);
            int total = w * h * 4;
            for (int i = 0; i < total; i += 4)
            {
                dst[i + 0] = r;
                dst[i + 1] = g;
                dst[i + 2] = b;
                dst[i + 3] = a;
            }
        }

        // Mix simples linear
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Mix(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        // Clamp 0..1
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Saturate(float v)
        {
            return Mathf.Clamp(v, 0f, 1f);
        }

        [System.Obsolete("Arquitetura por fragmentos foi descontinuada no pipeline unificado.")]
        public void RegisterFragment(object _ignored) { }

        [System.Obsolete("Arquitetura por fragmentos foi descontinuada no pipeline unificado.")]
        public void UnregisterFragment(object _ignored) { }
    }
}
