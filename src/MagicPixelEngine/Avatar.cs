/*
 * A pixel sprite driven by the player, which takes its input from InputManager events and polling.
 * _Ready attaches handlers to InputManager and _ExitTree detaches them. Each physics frame it
 * samples horizontal movement into a field that GetDesiredHorizontalInput returns. Jump presses go
 * to QueueJump, and IsJumpInputHeld checks whether jump is held on each call. Dash, interact and
 * card actions only print the aim position.
 */
using System;
using Godot;

namespace MagicPixelEngine;

public partial class Avatar : PixelSpriteBase
{
    // --- Runtime State ---
    private int _desiredDir = 0;

    public Avatar(Vector2I anchor, Simulation sim, MaterialType baseMaterial, PixelSpriteConfig config)
        : base(anchor, sim, baseMaterial, config)
    {
    }

    public override void _Ready()
    {
        base._Ready();
        // If no InputManager exists yet, no handlers are attached and the avatar never reacts to
        // input events.
        if (InputManager.Instance != null)
        {
            InputManager.Instance.OnJump += HandleJump;
            InputManager.Instance.OnDash += HandleDash;
            InputManager.Instance.OnUseCard1 += HandleUseCard1;
            InputManager.Instance.OnUseCard2 += HandleUseCard2;
            InputManager.Instance.OnInteract += HandleInteract;
        }
    }

    public override void _ExitTree()
    {
        if (InputManager.Instance != null)
        {
            // Removes the same method groups added in _Ready, so the singleton no longer refers to
            // this node once it leaves the tree.
            InputManager.Instance.OnJump -= HandleJump;
            InputManager.Instance.OnDash -= HandleDash;
            InputManager.Instance.OnUseCard1 -= HandleUseCard1;
            InputManager.Instance.OnUseCard2 -= HandleUseCard2;
            InputManager.Instance.OnInteract -= HandleInteract;
        }
        base._ExitTree();
    }

    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);
        // Without an InputManager, _desiredDir keeps whatever value it last held.
        if (InputManager.Instance == null) return;

        // Read each frame, snapping analog input to -1/0/1.
        _desiredDir = (int)Math.Round(InputManager.Instance.MoveVector.X);
    }

    private void HandleJump()
    {
        QueueJump();
    }

    private void HandleDash()
    {
        GD.Print("Avatar: Dash action triggered!");
    }

    private void HandleInteract()
    {
        // Handlers are only attached when Instance existed at _Ready, so it is dereferenced here
        // without a check.
        var pos = InputManager.Instance.AimPosition;
        GD.Print($"Avatar: Interact action triggered, looking towards {pos.Round()}");
    }

    private void HandleUseCard1()
    {
        var pos = InputManager.Instance.AimPosition;
        GD.Print($"Avatar: Used Card 1, aiming at: {pos.Round()}");
    }

    private void HandleUseCard2()
    {
        var pos = InputManager.Instance.AimPosition;
        GD.Print($"Avatar: Used Card 2, aiming at: {pos.Round()}");
    }

    protected override int GetDesiredHorizontalInput()
    {
        // Math.Round rounds halves to even by default, so a MoveVector.X of 0.6 gives 1, -0.4
        // gives 0 and 0.5 gives 0.
        return _desiredDir;
    }

    protected override bool IsJumpInputHeld()
    {
        return InputManager.Instance != null && InputManager.Instance.IsJumpHeld;
    }

    /// <summary>
    /// Left empty, so this avatar adds no cell-occupancy updates of its own.
    /// </summary>
    protected override void UpdateOccupiedCells()
    {
    }
}
