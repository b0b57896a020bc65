using Godot;
using MagicPixelEngine;
using System;

/// <summary>
/// Singleton manager for the simulation, with device-based validation.
/// </summary>
public partial class SimulationManager : Node
{
    // Signals
    [Signal] public delegate void InitializedEventHandler();
    [Signal] public delegate void PausedChangedEventHandler(bool isPaused);

    // Screen-dependent exports
    [Export] public int TargetFps { get; set; } = 60;
    [Export] public MaterialDatabase MaterialDatabase { get; set; }

    // Node references
    private TextureRect _backgroundDisplay;
    private DebugDrawer _debugDrawer;
    private Simulation _simulation;
    private EntityManager _entityManager;

    public static SimulationManager Instance { get; private set; } = null!;
    public bool IsInitialized { get; private set; } = false;
    public Simulation Simulation => _simulation;
    public bool Paused { get => _paused; set => SetPaused(value); }
    public uint Frame { get; private set; }

    private bool _paused = false;

    // -------------------- STATIC CACHE & VALIDITY --------------------
    private static Image _maskImageDataCache = null!;
    private const int MIN_SIM_WIDTH = 320;
    private const int MAX_SIM_WIDTH = 512;
    private const int SIM_HEIGHT = 180;
    private const int AUTHORED_LEVEL_WIDTH = 512; // blocos no inspector
    private const int CORE_WIDTH = 320;           // área "base" onde queremos desenhar a partir de X=0
    private const int SIDE_PAD = 96;              // espaço extra no X=0 (bordas laterais) para paredes etc.
    // validity info for InBounds
    private static bool[,] _validityGrid;

    /// <summary>
    /// Selects the correct mask (by device) and initializes the simulation.
    /// Also pre-computes the _validityGrid for InBounds, using the mask alpha.
    /// </summary>
    private static void InitializeScreenDependents()
    {
        string deviceModel = OS.GetModelName();
        string platform = OS.GetName();
        GD.Print($"Running on device: {deviceModel} (platform: {platform})");

        GD.Print("Initializing screen-dependent values...");

        // Get screen and safe area size
        Vector2I screenSize = DisplayServer.ScreenGetSize();
        Vector2I safeSize = DisplayServer.GetDisplaySafeArea().Size;

        // Safe area is checked first, then the screen falls back to it. If both are zero the 16:9
        // default gives a width of 320.
        if (safeSize.X <= 0 || safeSize.Y <= 0)
        {
            // Fallback: if for some reason safeSize is zero, at least use screenSize
            safeSize = screenSize;
        }

        // If screenSize is ever zero/weird, at least use safeSize
        if (screenSize.X <= 0 || screenSize.Y <= 0)
        {
            screenSize = safeSize;
        }

        // The mask width is computed from the SCREEN SIZE
        float screenAspect = (screenSize.Y != 0)
            ? (float)screenSize.X / screenSize.Y
            : (16f / 9f);
        
        // Clamp to authored-level range [320, 512]
        int simWidth = Mathf.Clamp(Mathf.RoundToInt(SIM_HEIGHT * screenAspect), MIN_SIM_WIDTH, MAX_SIM_WIDTH);

        Image maskImage = null;

        // === ONLY iOS uses a PNG mask with alpha. Android & Windows skip mask entirely.
        if (platform == "iOS")
        {
            // Possibly multiple iOS devices. The filename is "<width>x<height>.png" in deviceModel folder
            // e.g. "res://art/textures/mask/iPhone 18,1/489x180.png"
            string maskPath = $"res://art/textures/mask/{deviceModel}/{simWidth}x{SIM_HEIGHT}.png";
            // Load gives null when no file exists for this model and width, which falls through to
            // the safe-area path. The model name is used in the path as reported.
            Texture2D maskTex = ResourceLoader.Load<Texture2D>(maskPath);
            if (maskTex != null)
            {
                GD.Print($"Loaded device-specific mask: {maskPath}");
                maskImage = maskTex.GetImage();
            }
            else
            {
                GD.PushWarning($"No device-specific mask at {maskPath}. Will use SAFE AREA for sizing and validity.");
            }
        }
        else
        {
            // Android & Windows skip loading mask => no alpha
            GD.Print("Non-iOS platform: no per-device mask expected. Using SAFE AREA.");
        }

        // Final width: from the screen size when a mask exists, otherwise from the SAFE AREA.
        // Enforce bounds: 320..512 wide, 180 fixed.
        Vector2I bareArea = (maskImage != null) ? screenSize : safeSize;
        // With a mask the screen size is used again, so finalWidth equals simWidth and matches the
        // width in the mask file name. Without a mask the safe area decides the width.
        float aspect = (bareArea.Y != 0) ? (float)bareArea.X / bareArea.Y : (16f / 9f);
        int computedWidth = Mathf.RoundToInt(SIM_HEIGHT * aspect);
        int finalWidth = Mathf.Clamp(computedWidth, MIN_SIM_WIDTH, MAX_SIM_WIDTH);

        if (finalWidth != computedWidth)
        {
            // Shows the aspect produced a width outside 320..512. Content beyond the clamped width
            // is not simulated.
            GD.PushWarning($"Simulation width clamped from {computedWidth} to {finalWidth} (bounds: {MIN_SIM_WIDTH}–{MAX_SIM_WIDTH}).");
        }

        Globals.SetSimulationSize(finalWidth, SIM_HEIGHT);
        GD.Print($"Simulation size set to {Globals.SimulationWidth}x{Globals.SimulationHeight} (aspect ~ {aspect:0.###}).");

        // ------------------ Calculate validity (InBounds) ------------------
        GD.Print("Initializing validity grid for InBounds...");
        // Must follow SetSimulationSize, since InBounds checks against the Globals size and then
        // indexes this grid. The grid is static and rebuilt on each call.
        _validityGrid = new bool[Globals.SimulationWidth, Globals.SimulationHeight];

        if (maskImage != null)
        {
            int maskWidth = maskImage.GetWidth();
            int maskHeight = maskImage.GetHeight();

            for (int wx = 0; wx < Globals.SimulationWidth; wx++)
            {
                for (int wy = 0; wy < Globals.SimulationHeight; wy++)
                {
                    // Convert sim coords (0..finalWidth-1, 0..179) to mask coords (0..maskWidth-1, 0..maskHeight-1)
                    float normX = (float)wx / Globals.SimulationWidth;
                    float normY = (float)wy / Globals.SimulationHeight;

                    // Nearest-neighbour sampling, so a mask of a different size is stretched over
                    // the sim grid. normX is below 1, so the clamp only guards the top edge.
                    int mx = Mathf.Clamp((int)(normX * maskWidth), 0, maskWidth - 1);
                    int my = Mathf.Clamp((int)(normY * maskHeight), 0, maskHeight - 1);

                    // If pixel alpha > 0.5 => valid
                    Color maskPixel = maskImage.GetPixel(mx, my);
                    // Strictly greater: alpha of exactly 0.5 counts as not playable.
                    _validityGrid[wx, wy] = (maskPixel.A > 0.5f);
                }
            }
            GD.Print("Validity grid computed from device-specific mask.");
        }
        else
        {
            // No mask => everything valid
            for (int wx = 0; wx < Globals.SimulationWidth; wx++)
            {
                for (int wy = 0; wy < Globals.SimulationHeight; wy++)
                {
                    // Without a mask, every cell inside the simulation is playable.
                    _validityGrid[wx, wy] = true;
                }
            }
            GD.Print("No mask available. SAFE AREA sizing used and all positions considered valid.");
        }
    }

    // -------------------- Lifecycle --------------------
    public override void _EnterTree()
    {
        // Instance is set on entering the tree, before _Ready, unless another manager holds it,
        // so that _Ready can tell a duplicate. Until _Ready runs, Simulation is still null.
        Instance ??= this;
    }

    public override void _Ready()
    {
        if (Instance != null && Instance != this)
        {
            GD.PushWarning("Another SimulationManager already exists, destroying this one.");
            QueueFree();
            return;
        }
        Instance = this;

        // Compute the mask & sim size BEFORE anything else
        InitializeScreenDependents();
        MagicPixelFactory.Initialize(MaterialDatabase);

        Frame = 0;
        // Negative values become 0, which Godot treats as no frame cap.
        Engine.MaxFps = Math.Max(0, TargetFps);

        // Load settings (e.g. user’s background preference)
        SettingsStore.LoadIfNeeded();

        // Access UI layer
        _backgroundDisplay = GetNodeOrNull<TextureRect>("../Background");
        if (_backgroundDisplay == null)
        {
            GD.PushWarning("No sibling 'Background' TextureRect found.");
        }
        else
        {
            MakeBackgroundFullScreen();
        }

        // Load user’s chosen background, if any
        if (_backgroundDisplay != null)
        {
            // An empty path leaves whatever texture the Background node already has.
            string savedBg = SettingsStore.Current.BackgroundPath;
            if (!string.IsNullOrEmpty(savedBg))
            {
                Texture2D tex = ResourceLoader.Load<Texture2D>(savedBg);
                if (tex != null)
                {
                    // Restoring uses the non-persisting overload, so loading does not write the
                    // setting back.
                    SetBackground(tex);
                    GD.Print($"Background restaurado de {savedBg}");
                }
                else
                {
                    GD.PushWarning($"Não foi possível carregar BG salvo em '{savedBg}'.");
                }
            }
        }

        // Create the simulation core
        _simulation = new Simulation();
        // The simulation must exist before EntityManager, which takes it in its constructor.
        AddChild(_simulation);

        // Create debug drawer
        _debugDrawer = new DebugDrawer(this);
        AddChild(_debugDrawer);

        // Create entity manager
        _entityManager = new EntityManager(_simulation);
        AddChild(_entityManager);
        AddChild(new CloudManager(_simulation.EntityManager, _simulation));
        AddChild(new EntityLoader { EntityManager = _simulation.EntityManager });

        // The first update runs with Frame 0, leaving Frame at 1. It runs before IsInitialized and
        // the Initialized signal, so listeners see an updated simulation.
        _simulation.Update(Frame++);
        IsInitialized = true;
        EmitSignal(SignalName.Initialized);
    }
    /// <summary>
    /// Shows only the part of an authored 512-wide level background that the simulation covers,
    /// then stretches it full-screen.
    /// </summary>
    private void ApplyLevelBackground(Texture2D texture)
    {
        if (_backgroundDisplay == null || texture == null)
            return;

        // Derived from the spawn offset so the visible slice of the 512-wide picture lines up with
        // the spawned level. Width 320 gives 96, 416 gives 48 and 512 gives 0, so with widths kept
        // in 320..512 it stays in 0..96.
        int spawnX = -ComputeSpawnOffsetForAuthored512().X;
        int w = Globals.SimulationWidth;
        // Textures shorter than 180 keep their own height.
        int h = Math.Min(texture.GetHeight(), Globals.SimulationHeight);

        var atlas = new AtlasTexture {
            Atlas = texture,
            Region = new Rect2I(
                position: new Vector2I(spawnX, 0),
                size: new Vector2I(Math.Min(w, texture.GetWidth() - spawnX), Math.Min(h, texture.GetHeight()))
            )
        };

        _backgroundDisplay.Texture = atlas;
        _backgroundDisplay.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _backgroundDisplay.StretchMode = TextureRect.StretchModeEnum.Scale;
        _backgroundDisplay.AnchorLeft = 0;
        _backgroundDisplay.AnchorTop = 0;
        _backgroundDisplay.AnchorRight = 1;
        _backgroundDisplay.AnchorBottom = 1;
        _backgroundDisplay.OffsetLeft = 0;
        _backgroundDisplay.OffsetTop = 0;
        _backgroundDisplay.OffsetRight = 0;
        _backgroundDisplay.OffsetBottom = 0;
        _backgroundDisplay.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _backgroundDisplay.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // Unlike SetBackground, this also sets the minimum size to the simulation size.
        _backgroundDisplay.CustomMinimumSize = new Vector2I(Globals.SimulationWidth, Globals.SimulationHeight);
    }

    // -------------------- PhysicsProcess --------------------
    public override void _PhysicsProcess(double delta)
    {
        if (_paused)
        {
            return;
        }

        // The current Frame is passed before incrementing. While paused, Frame does not advance.
        _simulation.Update(Frame);
        Frame++;
    }

    // -------------------- Cleanup --------------------
    public override void _ExitTree()
    {
        if (Instance == this)
        {
            // Cleared only when this node is the registered one, so a freed duplicate does not
            // reset the live instance.
            Instance = null;
        }
        base._ExitTree();
    }

    // -------------------- Public Methods --------------------
    public void SetBackground(Texture2D texture)
    {
        // Delegate to the main SetBackground, but don't force persistence by default.
        SetBackground(texture, persistUserChoice: false);
    }

    /// <summary>
    /// Sets the UI background texture, always full-screen.
    /// 
    /// IMPORTANT:
    ///   - This does NOT affect the mask or validity grid. 
    ///     The mask defines gameplay physics & InBounds (transparent = invalid).
    ///   - The background is purely visual, behind the simulation.
    ///   
    /// If persistUserChoice is true, saves the texture’s ResourcePath to user settings
    /// so it can be reloaded next time. Otherwise it’s a runtime-only switch.
    /// </summary>
    /// <param name="texture">The new background texture.</param>
    /// <param name="persistUserChoice">If true, store the ResourcePath in user settings.</param>
    public void SetBackground(Texture2D texture, bool persistUserChoice)
    {
        if (_backgroundDisplay == null || texture == null)
            return;

        GD.Print("Applying standard full-screen background.");

        // Assign to your background TextureRect (from UI)
        _backgroundDisplay.Texture = texture;
        _backgroundDisplay.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize; // Keep aspect, but can fill
        _backgroundDisplay.StretchMode = TextureRect.StretchModeEnum.Scale;    // Let it shrink or expand

        // Full-screen anchors
        _backgroundDisplay.AnchorLeft = 0;
        _backgroundDisplay.AnchorTop = 0;
        _backgroundDisplay.AnchorRight = 1;
        _backgroundDisplay.AnchorBottom = 1;
        _backgroundDisplay.OffsetLeft = 0;
        _backgroundDisplay.OffsetTop = 0;
        _backgroundDisplay.OffsetRight = 0;
        _backgroundDisplay.OffsetBottom = 0;
        _backgroundDisplay.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _backgroundDisplay.SizeFlagsVertical = Control.SizeFlags.ExpandFill;

        // Persist user choice if requested
        if (persistUserChoice)
        {
            // A texture not loaded from a resource file has no path. In that case the texture is
            // still shown, but the choice is not saved.
            string path = texture.ResourcePath;
            if (string.IsNullOrEmpty(path))
            {
                GD.PushWarning("Chosen background has no ResourcePath; it cannot be persisted.");
                return;
            }
            // Makes sure Current is loaded before one field is changed and saved.
            SettingsStore.LoadIfNeeded();
            SettingsStore.Current.BackgroundPath = path;
            SettingsStore.Save();
            GD.Print($"User background choice saved: {path}");
        }
    }

    /// <summary>
    /// Equivalent to calling SetBackground(texture, persistUserChoice: true).
    /// Your UI can call this when the user picks a single background.
    /// </summary>
    public void SetBackgroundFromUI(Texture2D texture)
    {
        SetBackground(texture, persistUserChoice: true);
    }

    /// <summary>
    /// Loads a new level, optionally overriding per-level MaterialType colors.
    /// If no color overrides are provided, the level uses each material's default intensity.
    /// </summary>
    /// <param name="levelScene">The level scene to load.</param>
    /// <param name="backgroundTexture">The background texture for the level.</param>
    /// <param name="colorOverrides">
    /// A dictionary of per-level color overrides (material -> color).
    /// </param>
    public void LoadLevel(
        PackedScene levelScene,
        Texture2D backgroundTexture = null,
        Godot.Collections.Dictionary<MaterialType, Color> colorOverrides = null)
    {
        if (_simulation == null)
        {
            GD.PushError("SimulationManager: Cannot load level, simulation is not ready.");
            return;
        }
        if (levelScene == null)
        {
            GD.PushError("SimulationManager: Cannot load a null level scene.");
            return;
        }

        // Reset simulation and entity manager
        GD.Print("Resetting simulation for new level...");
        // Reset also sets Frame to 0. It runs before the new overrides and spawn, so nothing from
        // the previous level carries over.
        ResetSimulation();

        // 1) Clear previous overrides
        MagicPixelFactory.ClearLevelColorOverrides();

        // 2) If we got any colorOverrides, set them
        if (colorOverrides != null && colorOverrides.Count > 0)
        {
            // Only non-empty dictionaries are applied. Null or empty leaves materials at their
            // default colors.
            MagicPixelFactory.SetLevelColorOverrides(colorOverrides);
        }

        // If backgroundTexture is really the 512-wide per-level background, apply it clipped:
        if (backgroundTexture != null)
        {
            // Only a texture exactly 512 wide is clipped to the level slice. Any other width is
            // shown full-screen. Neither case is saved to settings.
            if (backgroundTexture.GetWidth() == AUTHORED_LEVEL_WIDTH)
                ApplyLevelBackground(backgroundTexture);
            else
                SetBackground(backgroundTexture); // normal full-screen
        }

        // Optionally update metadata, etc.
        _simulation.Update(Frame++);

        // Instantiate the level scene and spawn
        Node levelInstance = levelScene.Instantiate();

        // Offset calculado para o nível de 512 (96 de padding em cada lado)
        Vector2I spawnOffset = ComputeSpawnOffsetForAuthored512();

        // spawnOffset at width 320 is (0 - 96, 0) = (-96, 0), so authored column 96 lands on sim
        // column 0. At 512 it is (96 - 96, 0) = (0, 0).
        LevelSpawner.SpawnFromTextures(
            levelInstance,
            _simulation,
            spawnOffset: spawnOffset
        );
        LevelSpawner.SpawnLevel(levelInstance, _simulation);

        // Force simulation to render everything
        _simulation.ForceRender();

        // Clean up the level scene instance
        levelInstance.QueueFree();

        // Optional: print loaded level name
        GD.Print($"Level loaded successfully: {levelScene.ResourcePath}");
    }

    /// <summary>
    /// Applies full-screen layout before any texture is set, so a later texture keeps the same
    /// layout.
    /// </summary>
    private void MakeBackgroundFullScreen()
    {
        if (_backgroundDisplay == null)
            return;

        // Anchors & size to full screen
        _backgroundDisplay.StretchMode = TextureRect.StretchModeEnum.Scale;
        _backgroundDisplay.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _backgroundDisplay.AnchorLeft = 0;
        _backgroundDisplay.AnchorTop = 0;
        _backgroundDisplay.AnchorRight = 1;
        _backgroundDisplay.AnchorBottom = 1;
        _backgroundDisplay.OffsetLeft = 0;
        _backgroundDisplay.OffsetTop = 0;
        _backgroundDisplay.OffsetRight = 0;
        _backgroundDisplay.OffsetBottom = 0;
        _backgroundDisplay.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _backgroundDisplay.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // Uses Globals, so it must run after InitializeScreenDependents.
        _backgroundDisplay.CustomMinimumSize = new Vector2I(Globals.SimulationWidth, Globals.SimulationHeight);
    }

    #region SimulationControlOptions

    /// <summary>
    /// Pauses or unpauses the simulation and emits the <see cref="PausedChanged"/> signal.
    /// </summary>
    /// <param name="paused">True to pause; false to unpause.</param>
    public void SetPaused(bool paused)
    {
        // Setting the same value again emits no signal.
        if (_paused == paused)
        {
            return;
        }

        _paused = paused;
        // Carries the new state.
        EmitSignal(SignalName.PausedChanged, _paused);
    }

    /// <summary>
    /// Toggles the current paused state.
    /// </summary>
    public void TogglePause()
    {
        // Goes through the property setter, so PausedChanged is emitted.
        Paused = !Paused;
    }

    /// <summary>
    /// Resets the simulation to a clean state (materials, rigid bodies, etc.).
    /// In a real project, you might also want to respawn objects, re-add walls, etc.
    /// </summary>
    public void ResetSimulation()
    {
        if (_simulation == null)
        {
            GD.PushError("SimulationManager cannot reset simulation, simulation is not ready.");
            return;
        }
        GD.Print("Resetting simulation...");

        // Reset the Simulation
        _simulation.Reset();

        // Reset MagicPixelFactory to a clean state
        MagicPixelFactory.ClearLevelColorOverrides(); 

        // Reset frame
        Frame = 0;
    }

    #endregion

    #region Spawner
    /// <summary>
    /// Spawns a complete level defined by the given root node (for example, a PackedScene instance).
    /// This method does NOT load the level itself; your UI or menu can handle the loading.
    /// </summary>
    /// <param name="levelRootNode">A root node that contains child scene nodes for the level.</param>
    public void SpawnLevel(Node levelRootNode)
    {
        if (levelRootNode == null)
        {
            // Unlike LoadLevel, a null root throws instead of logging and returning. The
            // simulation is passed without a readiness check.
            throw new ArgumentNullException(nameof(levelRootNode));
        }

        // Use the LevelSpawner to convert the level textures into simulation & physics bodies
        LevelSpawner.SpawnLevel(levelRootNode, _simulation);
    }

    // -------------------- Spawn offset fixo para nível 512 --------------------
    private static Vector2I ComputeSpawnOffsetForAuthored512()
    {
        // Centro em 320 (mesmo que seja 512 na vida real) + 96 de padding em cada lado.
        // Ignora aspecto/teoria: funciona em qualquer largura 320<W<512.
        // Queremos que o PNG de 512 seja "carregado" a partir de X=0 e ocupe 320:
        // spawnX = -96  => X_sim em [0..319] recebe o slice [96..415] do desenho
        return new Vector2I((Globals.SimulationWidth - CORE_WIDTH) / 2 - SIDE_PAD, 0);
    }

    #endregion

    #region Validity Check

    /// <summary>
    /// Returns true if (wx, wy) is a valid position for normal actors (player, ant, etc.),
    /// based on the precomputed _validityGrid. 
    /// 
    /// With a mask, a position is valid when the mask alpha there is above 0.5;
    /// without a mask, every position inside the simulation is valid.
    /// </summary>
    public static bool InBounds(int wx, int wy)
    {
        // If outside bounds in sim coords => false
        if (wx < 0 || wy < 0
            || wx >= Globals.SimulationWidth
            || wy >= Globals.SimulationHeight)
        {
            // Negative or too-large coordinates are rejected before the grid is indexed. The grid
            // exists only once InitializeScreenDependents has run.
            return false;
        }
        // Return the precomputed result
        return _validityGrid[wx, wy];
    }
    #endregion
}
