/*
 * A dynamite body built from two sprites drops into a pixel simulation buffer, where it falls,
 * bounces and spins as one rigid body and then blows up. The constructor turns each opaque sprite
 * pixel into an entry and places every entry in the buffer, and _Ready arms a one-shot fuse. Each
 * Update adds gravity, damping and spin, then turns velocity into whole-cell steps that are tested
 * against the rotated footprint before the body is moved. After every rotation or move,
 * PlaceAllPixels maps the entries onto the newly rotated cells. Explode is reached either from the
 * fuse or from heat; it burns, heats and pushes the area and then frees the node.
 */
namespace MagicPixelEngine;

using Godot;
using System.Collections.Generic;
using System;

public partial class DynamiteEntity : Entity
{
    // Configuração
    private readonly float fuseTime;
    /// <summary>
    /// Explode uses this as the fire radius. Pixels are destroyed out to 0.45 of it, and the push
    /// reaches 1.8 of it; with 25 those distances are 11.25 and 45 cells.
    /// </summary>
    private readonly int explosionRadius;
    private readonly float explosionForce;

    // ── Estado rígido ─────────────────────────────────────────────────────────
    private Vector2 velocity                 = Vector2.Zero;
    /// <summary>
    /// In radians, fed to Cos and Sin. It rotates the unrotated template held in _originalLocalSet
    /// about position.
    /// </summary>
    private float   rotationAngle            = 0f;
    private float   angularVelocity          = 0f;
    /// <summary>
    /// Keeps the fractional part of the movement left over after rounding, so slow speeds still add
    /// up to whole-cell steps.
    /// </summary>
    private Vector2 _subPixelAccumulator     = Vector2.Zero;

    // ── Física Tunada (Dinamite Pesado) ──────────────────────────────────────
    private static readonly Vector2 gravity = new Vector2(0, 50f);
    /// <summary>
    /// Applied once per Update and not scaled by delta, so velocity loses 0.2% each tick whatever
    /// the frame time.
    /// </summary>
    private const float LinearDampingAir  = 0.002f;
    private const float Restitution       = 0.65f;   // bate forte no chão
    private const float TorqueFactor      = 0.0009f;  // bem pouco spin por impacto
    /// <summary>
    /// This and FrictionGround scale only angularVelocity, once per tick. Linear velocity is
    /// handled by the damping and the ground thresholds.
    /// </summary>
    private const float FrictionAir       = 0.9995f; // quase nenhum arraste no ar → rola muito
    private const float FrictionGround    = 0.9f;   // atrito no chão
    private const float GroundAngularStopThreshold = 0.03f;
    private const float GroundLinearStopThreshold = 0.02f;
    /// <summary>
    /// Horizontal speed feeds spin on every tick: at velocity.X = 100, angularVelocity rises by
    /// 0.015 each Update.
    /// </summary>
    private const float AeroSpinFactor    = 0.00015f;

    // Timer
    private Timer fuseTimer;

    // Estado
    private bool _isGrounded = false;

    // Pixel store
    protected readonly Dictionary<int, LocalPixelEntry> _pixels               = new();
    /// <summary>
    /// The unrotated local offsets of every sprite pixel around the centre. This is the shape
    /// template behind the footprint and every rotation.
    /// </summary>
    private readonly HashSet<Vector2I>                   _originalLocalSet    = new();
    /// <summary>
    /// Where the body and the fuse share a local offset, the fuse entry is written later and
    /// replaces the body entry here, while both stay in _pixels.
    /// </summary>
    private readonly Dictionary<Vector2I, LocalPixelEntry> _offsetToEntry     = new();

    // Háptico
    private readonly float hapticMagnitude = 1.0f;
    private readonly float hapticDuration  = 0.5f;

    // Contato stateful
    private Vector2  _lastContactNormal       = Vector2.Zero;
    /// <summary>
    /// The approximate unrotated local offset of the cell that blocked the last step. SweepAndMove
    /// turns it into torque.
    /// </summary>
    private Vector2I _lastContactLocalOffset  = Vector2I.Zero;

    // ── Construtor ────────────────────────────────────────────────────────────
    public DynamiteEntity(
        Vector2I       startPos,
        Simulation     sim,
        string         bodySpritePath,
        string         fuseSpritePath,
        MaterialType   materialForPhysics,
        float          fuseTime        = 4.0f,
        int            explosionRadius = 25,
        float          explosionForce  = 20f)
        : base(startPos, sim, materialForPhysics)
    {
        this.fuseTime        = fuseTime;
        this.explosionRadius = explosionRadius;
        this.explosionForce  = explosionForce;

        // Spawn reads position and buffer, so both must be usable once the base constructor
        // returns.
        Spawn(bodySpritePath, fuseSpritePath);
    }

    // ── Ready ─────────────────────────────────────────────────────────────────
    public override void _Ready()
    {
        base._Ready();
        // The timer is a child node, so Autostart starts it only when the entity enters the tree,
        // and the fuse counts from then.
        fuseTimer          = new Timer();
        fuseTimer.WaitTime = fuseTime;
        fuseTimer.OneShot  = true;
        fuseTimer.Autostart = true;
        fuseTimer.Timeout  += Explode;
        AddChild(fuseTimer);
    }

    // ── Spawn ─────────────────────────────────────────────────────────────────
    protected override void Spawn() { /* override vazio, lógica em Spawn(path) */ }

    /// <summary>
    /// Works in two phases. Every pixel is probed first and only then placed, so a body that cannot
    /// fit is never left half-written into the buffer.
    /// </summary>
    protected void Spawn(string bodySpritePath, string fuseSpritePath)
    {
        var pixelsToCreate = new List<LocalPixelEntry>();
        int currentOrder   = 0;

        var bodyTexture = GD.Load<Texture2D>(bodySpritePath);
        if (bodyTexture == null) { GD.PrintErr($"[DynamiteEntity] Falha ao carregar sprite do corpo: {bodySpritePath}"); return; }
        // Body pixels are BONE and fuse pixels are HARDWOOD. Fuse orders carry on from where the
        // body stopped, so body pixels hold the lowest orders.
        currentOrder = SpawnFromSprite(bodyTexture, MaterialType.BONE, pixelsToCreate, currentOrder, Vector2I.Zero);

        var fuseTexture = GD.Load<Texture2D>(fuseSpritePath);
        if (fuseTexture == null) { GD.PrintErr($"[DynamiteEntity] Falha ao carregar sprite do pavio: {fuseSpritePath}"); return; }
        currentOrder = SpawnFromSprite(fuseTexture, MaterialType.HARDWOOD, pixelsToCreate, currentOrder, Vector2I.Zero);

        foreach (var p in pixelsToCreate)
        {
            // A null probe means the cell refuses this pixel. Destroy then runs while _pixels is
            // still empty, so it has nothing to detach.
            if (PixelPlacer.ProbeForAction(p.Pixel, buffer, p.Position.X, p.Position.Y) == null)
            {
                GD.PrintErr($"[DynamiteEntity] Spawn falhou: Não foi possível colocar pixel em {p.Position}. Abortando.");
                Destroy();
                return;
            }
        }

        foreach (var p in pixelsToCreate)
        {
            _pixels.Add(p.Order, p);
            _offsetToEntry[p.LocalOffset] = p;
            PixelPlacer.TryPlace(p.Pixel, buffer, p.Position.X, p.Position.Y);
        }

        // occupiedCells has to hold the new cells before the grounded check, because that check
        // ignores the body's own cells by looking them up there.
        UpdateOccupiedCells();
        RefreshGroundedState();

        // Gives a random initial spin of up to 1.2 rad/s in either direction.
        angularVelocity = (float)GD.RandRange(-1.2, 1.2);
    }

    /// <summary>
    /// Scans the image row by row and turns every pixel with alpha above 0.1 into an entry. It
    /// returns the next free order so the second sprite can continue the numbering.
    /// </summary>
    private int SpawnFromSprite(
        Texture2D texture, MaterialType material,
        List<LocalPixelEntry> pixelsToCreate, int startOrder,
        Vector2I spawnOffset)
    {
        var image  = texture.GetImage();
        int width  = image.GetWidth();
        int height = image.GetHeight();
        int order  = startOrder;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var color = image.GetPixel(x, y);
                if (color.A <= 0.1f) continue;

                var newPixel = MagicPixelFactory.Make(material);
                newPixel.Data.Color  = color;
                // The flag also guards explosions: Explode pushes no cell that holds a pixel
                // carrying it.
                newPixel.Data.Flags |= (uint)PixelFlags.IsSpritePixel;

                // Centres the sprite with integer division. A width of 5 gives offsets from -2 to
                // 2, and a width of 4 gives offsets from -2 to 1.
                Vector2I localOffset   = new Vector2I(x - width / 2, y - height / 2) + spawnOffset;
                Vector2I bufferPos     = this.position + localOffset;
                pixelsToCreate.Add(new LocalPixelEntry(newPixel, bufferPos, localOffset, order++));
                _originalLocalSet.Add(localOffset);
            }
        }
        return order;
    }

    // =========================================================================
    // UPDATE — física rígida
    // =========================================================================
    public override void Update()
    {
        // A pixel hotter than 100 sets off the charge at once, and the rest of the tick is
        // skipped.
        foreach (var pair in _pixels)
            if (pair.Value.Pixel.Data.Temperature > 100) { Explode(); return; }

        // Runs first so the friction choice and the clamps below react to the contacts found after
        // last tick's move.
        RefreshGroundedState();

        float delta = (float)GetPhysicsProcessDeltaTime();

        // Gravidade + resistência do ar
        velocity += gravity * delta;
        velocity *= (1f - LinearDampingAir);

        // Spin aerodinâmico gentil (mais "rola" no ar, menos "trava" nas bordas do sprite)
        angularVelocity += velocity.X * AeroSpinFactor;

        // Atrito angular principal
        float angFriction = _isGrounded ? FrictionGround : FrictionAir;
        // When the body moves no whole cell this tick, this is the only rotation applied.
        // SweepAndMove changes it when a move does happen.
        rotationAngle    += angularVelocity * delta;
        angularVelocity  *= angFriction;

        if (_isGrounded)
        {
            // Small leftover spin and sliding on the ground snap to zero so a resting body stops
            // redrawing.
            if (Mathf.Abs(angularVelocity) < GroundAngularStopThreshold)
                angularVelocity = 0f;

            if (Mathf.Abs(velocity.X) < GroundLinearStopThreshold)
                velocity.X = 0f;

            // Downward speed is cancelled while grounded so gravity cannot keep building up
            // against the floor, while upward speed from a bounce is kept.
            if (velocity.Y > 0f)
                velocity.Y = 0f;
        }

        ApplyMovement();

    }

    private void ApplyMovement()
    {
        float delta = (float)GetPhysicsProcessDeltaTime();

        // Example: velocity.X of 24 at a delta of 1/60 gives 0.4, which rounds to 0 and stores
        // 0.4. The next tick gives 0.8, which rounds to 1 and stores -0.2.
        Vector2 pMove = velocity * delta + _subPixelAccumulator;
        Vector2I offset = new(Mathf.RoundToInt(pMove.X), Mathf.RoundToInt(pMove.Y));
        _subPixelAccumulator = pMove - new Vector2(offset.X, offset.Y);

        if (offset != Vector2I.Zero)
        {
            // The rounded offset can span several cells, so it is handed on to be swept one cell
            // at a time.
            SweepAndMove(offset, delta);
        }
        else
        {
            // Ainda gira mesmo parado
            if (Mathf.Abs(angularVelocity) > 0.0001f)
                RedrawAllPixels();
        }
    }

    // =========================================================================
    // SWEEP + COLISÃO ROTACIONADA
    // =========================================================================
    private void SweepAndMove(Vector2I offset, float delta)
    {
        int  absX   = Math.Abs(offset.X);
        int  absY   = Math.Abs(offset.Y);
        // The X steps are swept before the Y steps. Each step gets an equal share of the tick's
        // rotation, so an offset of (2,-1) gives three steps of delta/3 each.
        int  steps  = Math.Max(1, absX + absY);
        float stepD = delta / steps;
        // Update has already turned the body by the whole tick, so that turn is taken back and
        // the sweep applies it again slice by slice.
        rotationAngle -= angularVelocity * delta;

        int sX = Math.Sign(offset.X);
        for (int i = 0; i < absX; i++)
        {
            if (!MoveOneStep(sX, 0))
            {
                // A blocked X step reflects velocity.X at 0.65 and drops the remaining X steps.
                // With ovX = 40 and a contact at local Y = 5, velocity.X becomes -26 and the spin
                // rises by 0.18.
                float ovX = velocity.X;
                velocity.X = -ovX * Restitution;
                if (_isGrounded) angularVelocity *= 0.7f;
                angularVelocity += _lastContactLocalOffset.Y * MathF.Abs(ovX) * TorqueFactor;
                break;
            }
            rotationAngle += angularVelocity * stepD;
            RedrawAllPixels();
        }

        int sY = Math.Sign(offset.Y);
        for (int i = 0; i < absY; i++)
        {
            if (!MoveOneStep(0, sY))
            {
                // Only a blocked downward step marks the body as grounded. A ceiling hit bounces
                // the body without grounding it.
                if (sY > 0) _isGrounded = true;
                float ovY = velocity.Y;
                velocity.Y = -ovY * Restitution;
                if (sY > 0) angularVelocity *= 0.6f;
                // With ovY = 60 and a contact at local X = -3, the spin rises by 0.162 after the
                // landing damping of 0.6.
                angularVelocity -= _lastContactLocalOffset.X * MathF.Abs(ovY) * TorqueFactor;
                break;
            }
            rotationAngle += angularVelocity * stepD;
            RedrawAllPixels();
        }
    }

    /// <summary>
    /// Tests the footprint rotated to the current angle at the new position. Cells the body already
    /// holds are ignored, and leaving the world bounds counts as a hit. On success the whole body
    /// is moved and its grounded state refreshed.
    /// </summary>
    private bool MoveOneStep(int dx, int dy)
    {
        Vector2I newPos = position + new Vector2I(dx, dy);
        // Cleared first so that a step that succeeds reports no contact.
        _lastContactNormal      = Vector2.Zero;
        _lastContactLocalOffset = Vector2I.Zero;

        foreach (var checkPos in ComputeRotatedFillPositions(rotationAngle, newPos))
        {
            if (!SimulationManager.InBounds(checkPos.X, checkPos.Y))
            {
                _lastContactNormal      = new Vector2(dx, dy).Normalized() * -1f;
                _lastContactLocalOffset = WorldToApproxLocal(checkPos - newPos, rotationAngle);
                return false;
            }

            var cell = buffer.At(checkPos.X, checkPos.Y);
            if (!cell.IsEmpty && !occupiedCells.Contains(checkPos))
            {
                // The order-0 pixel stands for the whole body here: if its probe into the foreign
                // cell gives a non-null result, that cell does not block the step.
                var     firstEntry = _pixels.Count > 0 ? _pixels[0] : null;
                var     pixelToTry = firstEntry?.Pixel;
                var     result     = pixelToTry != null ? PixelPlacer.ProbeForAction(pixelToTry, buffer, checkPos.X, checkPos.Y) : null;
                if (pixelToTry == null || result == null)
                {
                    _lastContactNormal      = new Vector2(dx, dy).Normalized() * -1f;
                    _lastContactLocalOffset = WorldToApproxLocal(checkPos - newPos, rotationAngle);
                    return false;
                }
            }
        }

        // The pixels must be detached while their stored positions still match the old placement,
        // and only then is position changed.
        ClearAllPixels();
        position = newPos;
        PlaceAllPixels();
        RefreshGroundedState();
        return true;
    }

    // =========================================================================
    // PIXEL MANAGEMENT — rigid-body
    // =========================================================================
    private void ClearAllPixels()
    {
        // A Position of (-1,-1) means the entry is not in the buffer. Skipping those avoids
        // detaching the same entry twice.
        foreach (var entry in _pixels.Values)
        {
            if (!entry.IsDestroyed && entry.Position.X != -1)
            {
                buffer.DetachPixel(entry.Position.X, entry.Position.Y, entry.Pixel);
                entry.Position = new Vector2I(-1, -1);
            }
        }
    }

    private void PlaceAllPixels()
    {
        // Maps entries onto the rotated footprint in four passes. First each cell is rotated back
        // to the entry that owns that offset. Then leftover entries take their own forward-rotated
        // target if it is free. Then they take the nearest free cell. Finally the cells are
        // written in footprint order.
        var fillPositions = ComputeRotatedFillPositions(rotationAngle, position);

        var orderedEntries = new List<LocalPixelEntry>(_pixels.Values);
        orderedEntries.Sort((a, b) => a.Order.CompareTo(b.Order));

        var targetByOffset = new Dictionary<Vector2I, Vector2I>(_originalLocalSet.Count);
        float cos0 = Mathf.Cos(rotationAngle);
        float sin0 = Mathf.Sin(rotationAngle);

        foreach (var localOffset in _originalLocalSet)
        {
            int rx = Mathf.RoundToInt(localOffset.X * cos0 - localOffset.Y * sin0);
            int ry = Mathf.RoundToInt(localOffset.X * sin0 + localOffset.Y * cos0);
            targetByOffset[localOffset] = position + new Vector2I(rx, ry);
        }

        var assignments = new Dictionary<Vector2I, LocalPixelEntry>();
        var assignedEntries = new HashSet<LocalPixelEntry>();
        var unclaimedTargets = new List<Vector2I>();

        float cos = cos0;
        // Negating sin gives the inverse rotation that takes a world cell back to its unrotated
        // local offset.
        float sin = -sin0;
        foreach (var worldPos in fillPositions)
        {
            Vector2I delta = worldPos - position;
            float rx = delta.X * cos - delta.Y * sin;
            float ry = delta.X * sin + delta.Y * cos;
            var backRot = new Vector2I(Mathf.RoundToInt(rx), Mathf.RoundToInt(ry));

            // Rounding can send two cells back to the same offset, so each entry may claim only
            // one cell. The extra cell is left for the later passes.
            if (_offsetToEntry.TryGetValue(backRot, out var ownerEntry) && !assignedEntries.Contains(ownerEntry))
            {
                assignments[worldPos] = ownerEntry;
                assignedEntries.Add(ownerEntry);
            }
            else
            {
                unclaimedTargets.Add(worldPos);
            }
        }

        var unassignedEntries = new List<LocalPixelEntry>();
        foreach (var entry in orderedEntries)
            if (!assignedEntries.Contains(entry))
                unassignedEntries.Add(entry);

        var unclaimedSet = new HashSet<Vector2I>(unclaimedTargets);
        // Walking backwards lets RemoveAt(i) run without shifting entries not yet visited, and the
        // highest orders choose first.
        for (int i = unassignedEntries.Count - 1; i >= 0; i--)
        {
            var entry = unassignedEntries[i];
            var target = targetByOffset[entry.LocalOffset];
            if (unclaimedSet.Contains(target))
            {
                assignments[target] = entry;
                assignedEntries.Add(entry);
                unclaimedSet.Remove(target);
                unassignedEntries.RemoveAt(i);
            }
        }

        // Picks the free cell with the smallest squared distance to the entry's own target, and
        // the earliest cell wins a tie. Entries left over when the cells run out stay unplaced.
        if (unassignedEntries.Count > 0 && unclaimedSet.Count > 0)
        {
            var remainingTargets = new List<Vector2I>(unclaimedSet);
            foreach (var entry in unassignedEntries)
            {
                var wanted = targetByOffset[entry.LocalOffset];
                int bestIdx = -1;
                long bestDist = long.MaxValue;
                for (int i = 0; i < remainingTargets.Count; i++)
                {
                    long dx = remainingTargets[i].X - wanted.X;
                    long dy = remainingTargets[i].Y - wanted.Y;
                    long d  = dx * dx + dy * dy;
                    if (d < bestDist) { bestDist = d; bestIdx = i; }
                }
                if (bestIdx >= 0)
                {
                    var chosen = remainingTargets[bestIdx];
                    assignments[chosen] = entry;
                    unclaimedSet.Remove(chosen);
                    remainingTargets.RemoveAt(bestIdx);
                }
                if (remainingTargets.Count == 0) break;
            }
        }

        // Every entry is reset first, so one whose cell is out of bounds or refuses TryPlace is
        // marked unplaced and skipped by the later clears.
        foreach (var entry in orderedEntries) entry.Position = new Vector2I(-1, -1);

        foreach (var targetPos in fillPositions)
        {
            if (!assignments.TryGetValue(targetPos, out var entry)) continue;
            if (!SimulationManager.InBounds(targetPos.X, targetPos.Y)) continue;
            if (PixelPlacer.TryPlace(entry.Pixel, buffer, targetPos.X, targetPos.Y))
                entry.Position = targetPos;
        }

        UpdateOccupiedCells();
    }

    // =========================================================================
    // REDRAW
    // =========================================================================
    private void RedrawAllPixels()
    {
        ClearAllPixels();
        PlaceAllPixels();
        RefreshGroundedState();
    }

    // =========================================================================
    // GROUNDED CHECK
    // =========================================================================
    private void RefreshGroundedState()
    {
        bool grounded = false;
        foreach (var entry in _pixels.Values)
        {
            // The body counts as grounded when any placed pixel sits right above a foreign,
            // non-empty cell that refuses that pixel.
            if (entry.IsDestroyed || entry.Position.X == -1) continue;
            int bx = entry.Position.X, by = entry.Position.Y + 1;
            if (!SimulationManager.InBounds(bx, by)) continue;
            if (!buffer.At(bx, by).IsEmpty && !occupiedCells.Contains(new Vector2I(bx, by)) &&
                PixelPlacer.ProbeForAction(entry.Pixel, buffer, bx, by) == null)
            {
                grounded = true;
                break;
            }
        }
        _isGrounded = grounded;
    }

    // =========================================================================
    // ROTATION HELPERS
    // =========================================================================
    private List<Vector2I> ComputeRotatedFillPositions(float angleRad, Vector2I center)
    {
        // Rotates the template forward only to find its bounding box, grown by one cell on every
        // side to absorb rounding. Every cell in that box is then rotated back and kept if it
        // lands on the template, which leaves no holes in the shape.
        float cos = Mathf.Cos(angleRad), sin = Mathf.Sin(angleRad);
        int minX = int.MaxValue, maxX = int.MinValue;
        int minY = int.MaxValue, maxY = int.MinValue;
        foreach (var o in _originalLocalSet)
        {
            float rx = o.X * cos - o.Y * sin, ry = o.X * sin + o.Y * cos;
            int fx = Mathf.FloorToInt(rx), fy = Mathf.FloorToInt(ry);
            if (fx < minX) minX = fx; if (fx > maxX) maxX = fx;
            if (fy < minY) minY = fy; if (fy > maxY) maxY = fy;
        }
        minX--; minY--; maxX++; maxY++;
        float ivCos = cos, ivSin = -sin;
        var result = new List<Vector2I>();
        for (int ry = minY; ry <= maxY; ry++)
            for (int rx = minX; rx <= maxX; rx++)
            {
                // At angle 0 every cell maps back to itself, so the result is the template shifted
                // to center, in row-major order.
                float ox = rx * ivCos - ry * ivSin, oy = rx * ivSin + ry * ivCos;
                if (_originalLocalSet.Contains(new Vector2I(Mathf.RoundToInt(ox), Mathf.RoundToInt(oy))))
                    result.Add(center + new Vector2I(rx, ry));
            }
        return result;
    }

    /// <summary>
    /// Applies the same inverse rotation as PlaceAllPixels and rounds it, giving the unrotated
    /// offset that the torque code expects.
    /// </summary>
    private static Vector2I WorldToApproxLocal(Vector2I worldDeltaFromCenter, float angleRad)
    {
        float cos = Mathf.Cos(angleRad), sin = Mathf.Sin(angleRad);
        float dx  = worldDeltaFromCenter.X, dy = worldDeltaFromCenter.Y;
        float ox  = dx * cos + dy * sin, oy = -dx * sin + dy * cos;
        return new Vector2I(Mathf.RoundToInt(ox), Mathf.RoundToInt(oy));
    }

    // =========================================================================
    // EXPLOSÃO
    // =========================================================================
    private void Explode()
    {
        Haptics.Instance?.Explosion(hapticMagnitude, hapticDuration);

        // Three zones by distance: the core out to 0.45r is wiped and refilled with fire, the ring
        // out to r gains fire, and everything out to 1.8r is heated and pushed.
        float fireRadius  = explosionRadius;
        float pushEdge    = fireRadius * 1.8f;
        float pushPeak    = fireRadius * 0.45f;
        float pushEdgeSq  = pushEdge   * pushEdge;
        float fireRadiusSq= fireRadius * fireRadius;
        float pushPeakSq  = pushPeak   * pushPeak;
        float explosionX  = position.X, explosionY = position.Y;

        // The body's own pixels are taken out first so the blast cannot destroy or push them, and
        // occupiedCells is emptied with them.
        ClearAllPixels();
        UpdateOccupiedCells();

        // The loop covers a square of side 2×pushEdge and then trims it to the circle. At r = 25
        // it covers 91×91 cells.
        int range = Mathf.CeilToInt(pushEdge * 2f);
        int startX = Mathf.FloorToInt(explosionX - pushEdge);
        int startY = Mathf.FloorToInt(explosionY - pushEdge);

        for (int dy = 0; dy <= range; dy++)
        {
            int texY = startY + dy;
            for (int dx = 0; dx <= range; dx++)
            {
                int texX = startX + dx;
                if (!SimulationManager.InBounds(texX, texY)) continue;

                // Distances are measured from cell centres, hence the 0.5 offset.
                float sampleX = texX + 0.5f - explosionX;
                float sampleY = texY + 0.5f - explosionY;
                float distSq  = sampleX * sampleX + sampleY * sampleY;
                if (distSq > pushEdgeSq) continue;

                ref Cell cell = ref buffer.At(texX, texY);
                // METAL cells are skipped completely: they get no fire, no heat and no push.
                if (cell.Pixel != null && cell.Pixel.Data.Material == MaterialType.METAL) continue;

                if (distSq <= pushPeakSq)
                {
                    bool hadPixels = cell.Pixel != null;
                    cell.DestroyAllPixels(buffer, texX, texY);
                    PixelPlacer.TryPlace(MagicPixelFactory.Make(MaterialType.RED_FIRE), buffer, texX, texY);
                    // Smoke is added only where the core cell held a pixel before it was wiped.
                    if (hadPixels) PixelPlacer.TryPlace(MagicPixelFactory.Make(MaterialType.SMOKE), buffer, texX, texY);
                    cell.Dirty = true;
                }
                else if (distSq <= fireRadiusSq)
                {
                    PixelPlacer.TryPlace(MagicPixelFactory.Make(MaterialType.RED_FIRE), buffer, texX, texY);
                    cell.Dirty = true;
                }

                // Every cell in range that is not METAL gains 200 heat, including those in the
                // push-only zone.
                cell.IncreaseTemperature(200);

                // The check avoids dividing by a zero distance. The impulse is a fixed 5, so only
                // its direction changes with position.
                if (distSq > 0.001f)
                {
                    float dist = Mathf.Sqrt(distSq);
                    float dirX = sampleX / dist, dirY = sampleY / dist;
                    float impulse = 5f;
                    if (cell.GetFirstWithFlag(PixelFlags.IsSpritePixel) == null)
                    {
                        cell.ApplyImpulseToAllPixels(dirX * impulse, dirY * impulse);
                        if (cell.Pixel != null)
                            Scheduler.Instance.ScheduleExecution(cell.Pixel, texX, texY, (uint)GD.RandRange(0, 20));
                    }
                }
            }
        }

        // QueueFree also takes the fuse timer, a child node, so Explode cannot be started again by
        // the timeout.
        _pixels.Clear();
        QueueFree();
    }

    // =========================================================================
    // MISC
    // =========================================================================
    protected override void UpdateOccupiedCells()
    {
        // Rebuilt from scratch, so only entries placed right now count as the body's own cells in
        // collision and grounded checks.
        occupiedCells.Clear();
        foreach (var e in _pixels.Values)
            if (!e.IsDestroyed && e.Position.X != -1)
                occupiedCells.Add(e.Position);
    }

    public override void Destroy()
    {
        // Pixels are detached before the base teardown so none of them stay behind in the buffer.
        ClearAllPixels();
        base.Destroy();
    }

    /// <summary>
    /// Itera sobre todos os pixels ativos (não destruídos) aplicando o processor.
    /// Retorna false se o processor retornar false (break),
    /// true se itera tudo.
    /// </summary>
    protected bool ForEachActivePixel(Func<LocalPixelEntry, bool> processor)
    {
        foreach (var entry in _pixels.Values)
        {
            // Entries that are not destroyed but hold no cell, with Position (-1,-1), are still
            // handed to the processor.
            if (entry.IsDestroyed) continue;
            if (!processor(entry)) return false;
        }
        return true;
    }
}
