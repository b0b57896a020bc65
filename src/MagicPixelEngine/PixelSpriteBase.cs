/*
 * Animates and moves a character made of individual simulation pixels: each palette colour in the
 * sprite's path data becomes one pixel, and every tick the current animation frame decides where
 * it is drawn relative to the sprite's origin. Update reads ground contact and input, picks an
 * animation state in GetNextState (which can also start a jump), and then
 * ApplyMovementAndAnimation integrates velocity and moves the sprite one cell at a time. Moving is
 * all-or-nothing: every target cell is checked before any pixel is detached and re-placed. Colour
 * maps recolour pixels per recipe group, and the egg flag switches to "_egg" animation variants
 * where they exist.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace MagicPixelEngine;

/// <summary>
/// PixelSpriteBase — base for characters built from individual simulation pixels.
/// Drives per-pixel animation tracks, colour maps, platformer movement, flying and egg carrying.
/// </summary>
public abstract partial class PixelSpriteBase : Entity
{
	protected string _currentAnim = "idle";
	/// <summary>
	/// Set but never read in the code shown.
	/// </summary>
	private bool _justCreated = true;

	protected readonly PixelSpriteConfig _config;
	protected readonly ParticlePathSet _paths;

	// Active Colour Maps
	protected readonly Dictionary<string, ColourMap> _activeColourMaps;

	// Animation state
	protected int _frameCount;
	protected bool _isFacingLeft;
	protected int _tickCounter;
	protected int _animFrame;
	/// <summary>
	/// Ticks left during which attack or land plays out without being replaced by another state and
	/// without horizontal input.
	/// </summary>
	private int _stateLockTicks;

	// Simple platformer state
	private bool _jumpQueued;
	private bool _attackQueued;
	private bool _wasGrounded;
	/// <summary>
	/// Bottom-most local row of the previously drawn frame; 0 is treated as "not yet recorded".
	/// </summary>
	private int _lastFrameBottomY;
	/// <summary>
	/// Velocity in cells per tick; negative Y is upward.
	/// </summary>
	private Vector2 _velocity = Vector2.Zero;
	private readonly float _jumpVelocity;
	private readonly float _jumpGravity;
	private readonly float _fallGravity;

	public bool EffectsEnabled { get; set; }
	public bool IsFlying { get; private set; }
	public bool IsCarryingEgg { get; private set; }

	protected abstract int GetDesiredHorizontalInput();
	protected abstract bool IsJumpInputHeld();

	protected PixelSpriteBase(Vector2I anchor, Simulation sim, MaterialType baseMaterial, PixelSpriteConfig config)
		: base(anchor, sim, baseMaterial)
	{
		_config = config;
		_paths = new ParticlePathSet(_config.ParticlePathsJson);
		_activeColourMaps = config.ColourMaps != null
			? new Dictionary<string, ColourMap>(config.ColourMaps)
			: new Dictionary<string, ColourMap>();
		// Per-tick jump kinematics: with JumpHeight 12 and JumpTicksToPeak 6, launch speed is -4
		// and rising gravity 24/36 ≈ 0.667, so the peak is reached after 6 ticks at v²/2g = 12
		// cells.
		_jumpVelocity = -(2.0f * _config.JumpHeight / _config.JumpTicksToPeak);
		_jumpGravity = (2.0f * _config.JumpHeight) / (_config.JumpTicksToPeak * _config.JumpTicksToPeak);
		// A different descent tick count gives a different falling gravity, so rise and fall can
		// take different times.
		_fallGravity = (2.0f * _config.JumpHeight) / (_config.JumpTicksToDescent * _config.JumpTicksToDescent);
		Spawn();
	}

	protected override void Spawn()
	{
		// Modulo 254 plus 1 keeps the shared group id in 1..254, never 0.
		byte groupId = (byte)((Godot.GD.Randi() % 254) + 1);
		byte stackOrder = 0;
		foreach (var rgb in _paths.ColourOrder)
		{
			var material = _paths.Recipes.TryGetValue(rgb, out var recipe) && recipe != null ? recipe.Material : MaterialType.STATIC;
			var pix = MagicPixelFactory.Make(material);
			pix.Data.GroupId = groupId;
			pix.Data.Flags |= (uint)PixelFlags.IsSpritePixel;
			
			// Set stacking order (Z-depth priority)
			pix.Data.StackingOrder = stackOrder;
			
			// (-1, -1) marks a pixel that has not been placed in the buffer.
			pixelEntries[rgb] = new PixelEntry(pix, new Vector2I(-1, -1), stackOrder);
			_pixelToOriginalRgb[pix] = rgb;
			stackOrder++;
		}
		ApplyColourMaps();
		SetAnimation("idle");
		PlaceAllPixelsInInitialFrame();
	}

	public void SetCarryingEgg(bool isCarrying)
	{
		if (IsCarryingEgg == isCarrying)
			return;
		IsCarryingEgg = isCarrying;
		// Strips the suffix so "walk_egg" becomes "walk" and SetAnimation can choose the variant
		// for the new flag.
		string baseAnim = _currentAnim.Replace("_egg", "");
		// Without clearing, SetAnimation would return early when the base name equals the current
		// name.
		_currentAnim = ""; // Force re-evaluation in SetAnimation
		SetAnimation(baseAnim);
	}

	private void OnPixelReplaced(MagicPixel oldPix, MagicPixel newPix)
	{
		// Keeps the entry under its original palette key, so animation tracks and colour recipes
		// still apply to the replacement pixel.
		if (!_pixelToOriginalRgb.TryGetValue(oldPix, out int rgb))
			return;
		_pixelToOriginalRgb.Remove(oldPix);
		_pixelToOriginalRgb[newPix] = rgb;
		if (pixelEntries.TryGetValue(rgb, out var entry))
		{
			entry.Pixel = newPix;
			entry.IsDestroyed = false;
		}
	}

	private void OnPixelRemoved(MagicPixel removedPix)
	{
		if (!_pixelToOriginalRgb.TryGetValue(removedPix, out int rgb))
			return;
		if (pixelEntries.TryGetValue(rgb, out var entry))
			entry.IsDestroyed = true;
		_pixelToOriginalRgb.Remove(removedPix);
	}

	public void UpdateColourMapGroup(string groupName, ColourMap map)
	{
		if (map != null)
			_activeColourMaps[groupName] = map;
		else
			_activeColourMaps.Remove(groupName);
		ApplyColourMaps();
	}

	public void ApplyColourMaps()
	{
		foreach (var (rgb, entry) in pixelEntries)
		{
			if (entry.IsDestroyed)
				continue;
			// 1. Check recipe and apply its group map if present
			Color col = RgbIntToColor(rgb);
			if (_paths.Recipes.TryGetValue(rgb, out var recipe))
			{
				// Pixels without a group, or whose group has no active map, or whose map has no
				// entry for this colour, keep their palette colour.
				if (recipe?.Group != null && _activeColourMaps.TryGetValue(recipe.Group, out var map))
				{
					if (map != null && map.TryMap(rgb, out var mappedCol))
						col = mappedCol;
				}
			}
			// 2. Apply final colour
			entry.Pixel.Data.Color = col;
		}
	}

	protected void QueueJump() => _jumpQueued = true;
	protected void QueueAttack() => _attackQueued = true;

	public void SetFlying(bool isFlying)
	{
		// Ignored for sprites that cannot fly; entering flight cancels any vertical speed.
		if (!_config.CanFly)
			return;
		IsFlying = isFlying;
		if (IsFlying)
			_velocity.Y = 0;
	}

	public override void Update()
	{
		base.Update();

		bool touchingGroundNow = CheckIsOnGround();
		int desiredDirection = GetDesiredHorizontalInput();

		if (_config.CanFly)
		{
			// Flight starts only on a jump pressed while airborne this tick and last tick, i.e. a
			// mid-air jump; touching ground ends it.
			if (_jumpQueued && !touchingGroundNow && !_wasGrounded)
				SetFlying(true);
			else if (IsFlying && touchingGroundNow)
				SetFlying(false);
		}

		bool isGroundedNow = IsGrounded();

		// Update Animation State
		UpdateAnimationState(desiredDirection, isGroundedNow, _velocity.Y);

		int effectiveDirection = IsAnimationLocked() ? 0 : desiredDirection;
		ApplyMovementAndAnimation(effectiveDirection, isGroundedNow);
		// Queued inputs last a single tick whether or not they were used.
		_jumpQueued = false;
		_attackQueued = false;
		_wasGrounded = touchingGroundNow;
	}

	private void UpdateAnimationState(int horizontal, bool isGrounded, float verticalVelocity)
	{
		if (_stateLockTicks > 0)
			_stateLockTicks--;

		string nextState = GetNextState(horizontal, isGrounded, verticalVelocity);
		SetAnimation(nextState);

		if (horizontal < 0) _isFacingLeft = true;
		if (horizontal > 0) _isFacingLeft = false;

		_tickCounter++;
		// With TicksPerFrame 3 and 4 frames, the frame advances every third tick and wraps 3→0; a
		// state change in SetAnimation resets both counters.
		if (_tickCounter >= _config.TicksPerFrame)
		{
			_tickCounter = 0;
			if (_frameCount > 0)
			{
				// Pause on last frame for one-shot animations
				bool isOneShot = _currentAnim.Replace("_egg", "") is "ascend" or "descend" or "land";
				// ascend, descend and land stop on their last frame instead of wrapping.
				if (!isOneShot || _animFrame < _frameCount - 1)
				{
					_animFrame = (_animFrame + 1) % _frameCount;
				}
			}
			else
			{
				GD.PushWarning($"Animation frame update skipped: _frameCount is 0 for animation '{_currentAnim}'.");
			}
		}
	}

	private string GetNextState(int horizontal, bool isGrounded, float verticalVelocity)
	{
		if (IsAnimationLocked()) return _currentAnim;

		if (IsFlying)
		{
			// The ±0.1 dead zone shows idle or walk while hovering.
			if (verticalVelocity < -0.1f) return "ascend";
			if (verticalVelocity > 0.1f) return "descend";
			return horizontal == 0 ? "idle" : "walk";
		}

		// Attack takes priority over landing; both lock for their full length.
		if (_attackQueued) return LockState("attack");
		if (isGrounded && !_wasGrounded) return LockState("land");

		if (isGrounded)
		{
			if (_jumpQueued)
			{
				Jump();
				return "ascend";
			}
			return horizontal == 0 ? "idle" : "walk";
		}
		if (verticalVelocity < 0) return "ascend";
		if (verticalVelocity > 0) return "descend";
		
		// Airborne with exactly zero vertical speed (the apex) keeps ascend or descend; any other
		// state falls back to descend.
		if (_currentAnim == "ascend" || _currentAnim == "descend")
			return _currentAnim;
		
		return "descend";
	}

	private bool IsAnimationLocked() => _stateLockTicks > 0;

	private string LockState(string name)
	{
		SetAnimation(name);
		// Computed after SetAnimation so _frameCount belongs to the locked animation: 5 frames × 4
		// ticks locks for 20 ticks.
		_stateLockTicks = _frameCount * _config.TicksPerFrame;
		return name;
	}

	private void SetAnimation(string baseName)
	{
		// Fast path: if the requested animation is already playing, bail out early.
		if (baseName == _currentAnim)
			return;
		// Egg override
		string targetAnim = baseName;
		// Fallback order: base+"_egg" when carrying and present, then base, then "idle_egg" when
		// carrying, then "idle".
		if (IsCarryingEgg)
		{
			string eggAnim = baseName + "_egg";
			if (_paths.AnimRanges.ContainsKey(eggAnim))
			{
				targetAnim = eggAnim;
			}
		}
		if (!_paths.AnimRanges.ContainsKey(targetAnim))
		{
			// Try fallback if egg animation doesn't exist
			if (targetAnim != baseName && _paths.AnimRanges.ContainsKey(baseName))
			{
				targetAnim = baseName;
			}
			else
			{
				GD.PrintErr($"Animação '{targetAnim}' não encontrada. Usando 'idle'.");
				targetAnim = (IsCarryingEgg && _paths.AnimRanges.ContainsKey("idle_egg")) ? "idle_egg" : "idle";
			}
		}
		// Extra guard: if we ended up with the already-playing animation, bail.
		if (_currentAnim == targetAnim)
			return;
		_paths.AnimRanges.TryGetValue(targetAnim, out var r);
		_currentAnim = targetAnim;
		// Ranges are inclusive: start 8 and end 11 give 4 frames.
		_frameCount = (r.end - r.start + 1);
		_animFrame = 0;
		_tickCounter = 0;
	}

	private float GetGravity()
	{
		if (!_config.AffectedByGravity)
			return 0;
		// Rising uses jump gravity, falling uses fall gravity.
		return _velocity.Y < 0 ? _jumpGravity : _fallGravity;
	}

	private void Jump()
	{
		_velocity.Y = _jumpVelocity;
	}

	private void ApplyMovementAndAnimation(int horizontal, bool grounded)
	{
		// Carrying an egg pins the sprite horizontally while on the ground.
		if (IsCarryingEgg && grounded)
			_velocity.X = 0.0f;
		else
			_velocity.X = horizontal * _config.MoveSpeed;
		
		if (IsFlying)
		{
			// Holding jump while flying gives a constant climb; releasing lets fall gravity
			// accumulate.
			if (IsJumpInputHeld())
				_velocity.Y = -_config.FlySpeed;
			else
				_velocity.Y += _fallGravity;
		}
		else
		{
			_velocity.Y += GetGravity();
			if (grounded && _velocity.Y >= 0)
				_velocity.Y = 1.0f;
		}

		// Math.Round rounds halves to even, so 0.5 moves nothing and 1.5 moves 2; speeds under 0.5
		// never move the sprite.
		Vector2I offset = new((int)Math.Round(_velocity.X), (int)Math.Round(_velocity.Y));
		if (offset != Vector2I.Zero)
		{
			if (offset.X != 0 && SweepAndMove(new Vector2I(offset.X, 0)))
				_velocity.X = 0;
			else
				MoveCharacterOneStep(0, 0);
			if (offset.Y != 0 && SweepAndMove(new Vector2I(0, offset.Y)))
				_velocity.Y = 0;
		}
	}

	private bool SweepAndMove(Vector2I offset)
	{
		using (PerfMonitor.Instance.Measure("PixelSpriteBase.SweepAndMove"))
		{
			bool collision = false;
			// Steps one cell at a time, stopping at the first blocked step; cells already moved
			// are kept and true reports the collision.
			int xStep = Math.Sign(offset.X);
			for (int i = 0; i < Math.Abs(offset.X); i++)
			{
				if (!MoveCharacterOneStep(xStep, 0))
				{
					collision = true;
					break;
				}
			}
			if (collision) return true;

			int yStep = Math.Sign(offset.Y);
			for (int i = 0; i < Math.Abs(offset.Y); i++)
			{
				if (!MoveCharacterOneStep(0, yStep))
				{
					collision = true;
					break;
				}
			}
			return collision;
		}
	}

	private bool MoveCharacterOneStep(int dx, int dy)
	{
		using (PerfMonitor.Instance.Measure("PixelSpriteBase.MoveCharacterOneStep"))
		{
			int groundCompensation = 0;
			int currentBottomY = GetCurrentFrameBottomY();

			if (IsGrounded() && !IsFlying)
			{
				if (_lastFrameBottomY == 0) _lastFrameBottomY = currentBottomY;
				// Keeps the feet on the same row when frames differ in height: last bottom 20 and
				// current 22 give -2, lifting the sprite two cells.
				groundCompensation = _lastFrameBottomY - currentBottomY;
			}

			var moveOffset = new Vector2I(dx, dy + groundCompensation);
			bool canMove = true;

			ForEachActivePixel((entry, rgb, localPos) => {
				// On a pure redraw, pixels that are not currently placed do not block it.
				if (entry.Position.X == -1 && moveOffset == Vector2I.Zero) return true;
				Vector2I newPos = localPos + position + moveOffset;
				
				if (!InsideBounds(newPos))
				{ canMove = false; return false; }

				// A cell blocks when it holds something that is not one of this sprite's own cells
				// and ProbeForAction returns null for the pixel there.
				if (!buffer.At(newPos.X, newPos.Y).IsEmpty && !occupiedCells.Contains(newPos)
					&& PixelPlacer.ProbeForAction(entry.Pixel, buffer, newPos.X, newPos.Y) == null)
				{ canMove = false; return false; }
				return true;
			});

			if (!canMove) return false;

			// Only after every target cell passed: all placed pixels are lifted out before any is
			// put back, so they cannot collide with each other.
			foreach (var entry in pixelEntries.Values)
			{
				if (!entry.IsDestroyed && entry.Position.X != -1)
				{
					buffer.DetachPixel(entry.Position.X, entry.Position.Y, entry.Pixel);
					entry.Position = new Vector2I(-1, -1);
				}
			}

			position += moveOffset;

			ForEachActivePixel((entry, rgb, localPos) => {
				Vector2I worldPos = localPos + position;
				// A pixel whose placement fails stays at (-1, -1) until a later redraw places it.
				if (PixelPlacer.TryPlace(entry.Pixel, buffer, worldPos.X, worldPos.Y))
					entry.Position = worldPos;
				return true;
			});

			UpdateOccupiedCells();
			// Only recorded on a successful move, so a blocked step keeps the older bottom row.
			_lastFrameBottomY = currentBottomY;
			return true;
		}
	}

	private bool CheckIsOnGround()
	{
		using (PerfMonitor.Instance.Measure("PixelSpriteBase.CheckIsOnGround"))
		{
			bool canMoveDown = true;
			ForEachActivePixel((entry, rgb, local) => {
				if (entry.IsDestroyed) return true;
				Vector2I check = local + position + Vector2I.Down;
				// Leaving the simulation area downward counts as ground.
				if (!InsideBounds(check)) { canMoveDown = false; return false; }
				if (!buffer.At(check.X, check.Y).IsEmpty && !occupiedCells.Contains(check)
					&& PixelPlacer.ProbeForAction(entry.Pixel, buffer, check.X, check.Y) == null)
				{ canMoveDown = false; return false; }
				return true;
			});
			return !canMoveDown; // On ground when we CANNOT move down
		}
	}

	public List<Vector2I> GetActivePixelWorldPositions()
	{
		List<Vector2I> positions = new();
		ForEachActivePixel((entry, rgb, localPos) => {
			// Positions come from the animation track, so pixels whose placement failed are
			// included too.
			positions.Add(position + localPos);
			return true;
		});
		return positions;
	}

	private void PlaceAllPixelsInInitialFrame()
	{
		// Run once from Spawn, after SetAnimation("idle"), using frame 0 at the current origin.
		ForEachActivePixel((entry, rgb, local) => {
			Vector2I worldPos = local + position;
			entry.Position = new Vector2I(-1, -1);
			if (PixelPlacer.TryPlace(entry.Pixel, buffer, worldPos.X, worldPos.Y))
				entry.Position = worldPos;
			return true;
		});
		UpdateOccupiedCells();
	}

	private bool IsGrounded()
	{
		using (PerfMonitor.Instance.Measure("PixelSpriteBase.IsGrounded"))
		{
			// A flying sprite is never grounded, which also switches off ground compensation and
			// the grounded velocity clamp.
			if (IsFlying) return false;
			return CheckIsOnGround();
		}
	}

/// <summary>
/// Iterates over all non-destroyed pixels, applying effect path filtering and facing flip.
/// The processor receives the entry, the original RGB key, and the local draw coordinate.
/// Returns false if processing should stop early.
/// </summary>
protected bool ForEachActivePixel(Func<PixelEntry, int, Vector2I, bool> processor)
{
	foreach (var kvp in pixelEntries)
	{
		int rgb = kvp.Key;
		var entry = kvp.Value;
		if (entry.IsDestroyed) continue;

		// Skip effect-sourced pixels if effects are disabled
		if (!EffectsEnabled && _paths.RgbSourceSection.TryGetValue(rgb, out string? sourceSection)
			&& sourceSection == "effect_paths")
			continue;

		// Get draw position from animation track
		var track = _paths.Tracks[rgb][_currentAnim];
		// Tracks shorter than the animation, or frames with no coordinate, hide that pixel for the
		// frame.
		if (_animFrame >= track.Length) continue;
		var drawCoord = track[_animFrame];
		if (!drawCoord.HasValue) continue;

		Vector2I localPos = drawCoord.Value;
		if (_isFacingLeft)
		{
			// Mirrors across the canvas: width 32 maps x 5 to 26.
			localPos.X = _paths.CanvasSize.X - localPos.X - 1;
		}

		if (!processor(entry, rgb, localPos))
			return false;
	}
	return true;
}

	private void SpawnPixels() { }

	private int GetCurrentFrameBottomY()
	{
		// 0 when no pixel is active in this frame.
		int maxY = 0;
		ForEachActivePixel((entry, rgb, local) => {
			if (local.Y > maxY) maxY = local.Y;
			return true;
		});
		return maxY;
	}

	[System.Runtime.CompilerServices.MethodImpl(
		System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	private static bool InsideSimBounds(Vector2I p)
		=> (uint)p.X < (uint)Globals.SimulationWidth
		&& (uint)p.Y < (uint)Globals.SimulationHeight;

	protected bool InsideBounds(Vector2I p) => InsideSimBounds(p);

	private static Color RgbIntToColor(int rgb)
	{
		// Unpacks 0xRRGGBB: 0xFF8000 becomes (1, 128/255 ≈ 0.502, 0).
		return new Color(
			((rgb >> 16) & 0xFF) / 255f,
			((rgb >> 8) & 0xFF) / 255f,
			(rgb & 0xFF) / 255f
		);
	}
}
