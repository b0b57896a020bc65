/*
 * Keeps a set number of drifting cloud entities alive in the pixel simulation and switches them,
 * along with two music tracks, between sunny and rainy states. _Ready spawns the first clouds,
 * sends the rain flag to them and starts the music. _Process can flip the weather on a random
 * timer, drops destroyed clouds and spawns new ones until the target count is reached. Each
 * weather change pushes the new state to the clouds and then crossfades the two audio players.
 * With auto cycling off, the end of a track triggers the change instead.
 */
using Godot;
using System;
using System.Collections.Generic;
using MagicPixelEngine;

public partial class CloudManager : Node
{
    /// <summary>
    /// _Process spawns clouds until the tracked list reaches this count, so zero or a negative
    /// value means no clouds are kept.
    /// </summary>
    [Export] public int TargetCloudCount = 4;

    // Range de Tamanho e Aparência
    [ExportGroup("Cloud Generation")]
    [Export(PropertyHint.Range, "10,200")] public Vector2 HeightRange = new Vector2(5, 15);
    [Export(PropertyHint.Range, "20,80")] public Vector2 WidthRange = new Vector2(10, 30);
    [Export(PropertyHint.Range, "8,30")] public Vector2 DepthRange = new Vector2(10, 25);
    [Export(PropertyHint.Range, "1,4")] public Vector2 SpeedRange = new Vector2(1, 3);

    // Configurações de Chuva
    [ExportGroup("Weather Control (Auto)")]
    [Export] public bool AutoCycleWeather = false;
    [Export(PropertyHint.Range, "10,30,1")] public Vector2 RainDurationRange = new Vector2(15f, 25f);
    [Export(PropertyHint.Range, "20,60,1")] public Vector2 SunnyDurationRange = new Vector2(30f, 50f);

    [ExportGroup("Audio")]
    [Export(PropertyHint.File, "*.wav,*.ogg,*.mp3")]
    public string SunnyMusicPath = "res://Assets/audio/nested_day.wav";

    [Export(PropertyHint.File, "*.wav,*.ogg,*.mp3")]
    public string RainMusicPath = "res://Assets/audio/nested_rain.wav";

    [Export(PropertyHint.Range, "0.1,10,0.1")]
    public float CrossfadeSeconds = 2.0f;

    // Dependências Injetáveis
    private readonly EntityManager _entityManager;
    private readonly Simulation _simulation;

    private AudioStreamPlayer _sunnyPlayer;
    private AudioStreamPlayer _rainPlayer;
    private Tween _fadeTween;

    // Estado Interno
    private readonly List<CloudEntity> _activeClouds = new List<CloudEntity>();
    private bool _isRaining = false;
    /// <summary>
    /// Seconds left in the current weather state. It only counts down when AutoCycleWeather is on.
    /// </summary>
    private float _weatherStateTimer = 0f;
    private readonly RandomNumberGenerator _random = new RandomNumberGenerator();

    /// <summary>
    /// The node is built in code with its dependencies rather than loaded from a scene.
    /// </summary>
    public CloudManager(MagicPixelEngine.EntityManager entityManager, MagicPixelEngine.Simulation simulation)
    {
        Name = "CloudManager";
        _entityManager = entityManager;
        _simulation = simulation;
    }

    public override void _Ready()
    {
        _random.Randomize();

        _isRaining = false;
        // The first sunny period is drawn from SunnyDurationRange, for example 30 to 50 seconds
        // with the defaults.
        _weatherStateTimer = AutoCycleWeather ? _random.RandfRange(SunnyDurationRange.X, SunnyDurationRange.Y) : 0f;

        for (int i = 0; i < TargetCloudCount; i++)
        {
            SpawnNewCloud(true);
        }

        // Order matters here: the clouds must exist before the rain flag is sent out, and the
        // players must be created before UpdateMusicForWeather, which uses them without a null
        // check.
        UpdateAllCloudsRainState();
        InitMusicPlayers();
        UpdateMusicForWeather();
    }

    public override void _Process(double delta)
    {
        if (AutoCycleWeather)
        {
            _weatherStateTimer -= (float)delta;
            if (_weatherStateTimer <= 0)
            {
                // The state toggles, and the new timer is drawn from the range of the state just
                // entered.
                _isRaining = !_isRaining;

                if (_isRaining)
                    _weatherStateTimer = _random.RandfRange(RainDurationRange.X, RainDurationRange.Y);
                else
                    _weatherStateTimer = _random.RandfRange(SunnyDurationRange.X, SunnyDurationRange.Y);

                UpdateAllCloudsRainState();
                UpdateMusicForWeather();
            }
        }

        // The loop runs backwards so RemoveAt does not shift the next unchecked element into the
        // current index.
        for (int i = _activeClouds.Count - 1; i >= 0; i--)
        {
            if (_activeClouds[i] == null || _activeClouds[i].IsDestroyed)
            {
                _activeClouds.RemoveAt(i);
            }
        }

        // Replacements are spawned on screen at a random x, so they show up at once.
        while (_activeClouds.Count < TargetCloudCount)
        {
            SpawnNewCloud(true);
        }
    }

    /// <summary>
    /// Clouds are updated only when the state actually changes. UpdateMusicForWeather runs either
    /// way, so calling this while already sunny still restarts the fade toward the sunny track.
    /// </summary>
    public void ForceSunny(bool restartMusic = false)
    {
        if (restartMusic && _sunnyPlayer != null)
            _sunnyPlayer.Seek(0.0f);

        if (_isRaining)
        {
            _isRaining = false;
            UpdateAllCloudsRainState();

            UpdateMusicForWeather();
            return;
        }

        UpdateMusicForWeather();
    }

    public void ForceRain(bool restartMusic = false)
    {
        if (restartMusic && _rainPlayer != null)
            _rainPlayer.Seek(0.0f);

        if (!_isRaining)
        {
            _isRaining = true;
            UpdateAllCloudsRainState();

            UpdateMusicForWeather();
            return;
        }

        UpdateMusicForWeather();
    }

    private void InitMusicPlayers()
    {
        var sunnyStream = GD.Load<AudioStream>(SunnyMusicPath);
        var rainStream = GD.Load<AudioStream>(RainMusicPath);

        if (sunnyStream == null) GD.PushError($"Não foi possível carregar {SunnyMusicPath}");
        if (rainStream == null) GD.PushError($"Não foi possível carregar {RainMusicPath}");

        // Both players start at -80 dB, which is near silent, and are raised only through
        // VolumeDb.
        _sunnyPlayer = new AudioStreamPlayer
        {
            Name = "SunnyPlayer",
            Stream = sunnyStream,
            VolumeDb = -80.0f
        };

        _rainPlayer = new AudioStreamPlayer
        {
            Name = "RainPlayer",
            Stream = rainStream,
            VolumeDb = -80.0f
        };

        AddChild(_sunnyPlayer);
        AddChild(_rainPlayer);

        // When auto cycling is off, these handlers switch the weather as each track ends, so the
        // track lengths set the length of each weather state.
        _sunnyPlayer.Finished += OnSunnyFinished;
        _rainPlayer.Finished += OnRainFinished;

        if (_isRaining)
        {
            _rainPlayer.VolumeDb = 0.0f;
            _rainPlayer.Play();
            _sunnyPlayer.VolumeDb = -80.0f;
        }
        else
        {
            _sunnyPlayer.VolumeDb = 0.0f;
            _sunnyPlayer.Play();
            _rainPlayer.VolumeDb = -80.0f;
        }
    }

    private void OnSunnyFinished()
    {
        if (!AutoCycleWeather && !_isRaining)
        {
            ForceRain(restartMusic: true);
        }
    }

    private void OnRainFinished()
    {
        if (!AutoCycleWeather && _isRaining)
        {
            ForceSunny(restartMusic: true);
        }
    }

    private void UpdateMusicForWeather()
    {
        // A running fade is killed first so two tweens do not fight over the same volume_db.
        if (_fadeTween != null && _fadeTween.IsRunning())
        {
            _fadeTween.Kill();
        }

        _fadeTween = CreateTween().SetParallel();

        if (_isRaining)
        {
            // The faded-out player keeps playing at -80 dB, so Play is called only if it has
            // stopped, for example after its Finished signal fired.
            if (!_rainPlayer.Playing) _rainPlayer.Play();

            // The tween is parallel, so the fade-out runs alongside the fade-in and the crossfade
            // takes CrossfadeSeconds.
            _fadeTween.TweenProperty(_rainPlayer, "volume_db", 0.0f, CrossfadeSeconds);
            _fadeTween.TweenProperty(_sunnyPlayer, "volume_db", -80.0f, CrossfadeSeconds);
        }
        else
        {
            if (!_sunnyPlayer.Playing) _sunnyPlayer.Play();

            _fadeTween.TweenProperty(_sunnyPlayer, "volume_db", 0.0f, CrossfadeSeconds);
            _fadeTween.TweenProperty(_rainPlayer, "volume_db", -80.0f, CrossfadeSeconds);
        }
    }

    private void UpdateAllCloudsRainState()
    {
        foreach (var cloud in _activeClouds)
        {
            if (cloud != null && !cloud.IsDestroyed)
            {
                cloud.SetRaining(_isRaining);
            }
        }
    }

    private void SpawnNewCloud(bool spawnOnScreen = true)
    {
        int width = _random.RandiRange((int)WidthRange.X, (int)WidthRange.Y);
        int depth = _random.RandiRange((int)DepthRange.X, (int)DepthRange.Y);

        // Width is kept at most two cells under the simulation width, for example 62 when the
        // width is 64. Math.Max keeps the upper bound at least 1 on very small simulations.
        width = Math.Clamp(width, 1, Math.Max(1, Globals.SimulationWidth - 2));
        depth = Math.Clamp(depth, 1, Math.Max(1, Globals.SimulationHeight - 2));

        Vector2I cloudSize = new Vector2I(width, depth);

        int height = _random.RandiRange((int)HeightRange.X, (int)HeightRange.Y);
        // The top row is limited so the cloud fits vertically, for example a height of 100 with
        // depth 25 gives a maxY of 74.
        int maxY = Math.Max(0, Globals.SimulationHeight - depth - 1);
        height = Math.Clamp(height, 0, maxY);

        int spawnX;
        if (spawnOnScreen)
        {
            int maxX = Math.Max(0, Globals.SimulationWidth - width - 1);
            spawnX = _random.RandiRange(0, maxX);
        }
        else
        {
            // The cloud starts fully left of the screen, 10 to 50 cells beyond its own width.
            spawnX = -width - _random.RandiRange(10, 50);
        }

        Vector2I spawnPos = new Vector2I(spawnX, height);

        int speed = _random.RandiRange((int)SpeedRange.X, (int)SpeedRange.Y);
        // Speed is at least 1 and only along x, so every cloud moves right.
        speed = Math.Max(1, speed);
        Vector2I velocity = new Vector2I(speed, 0);

        CloudEntity newCloud = new CloudEntity(spawnPos, _simulation, cloudSize, velocity, _isRaining);

        _entityManager.AddEntity(newCloud);
        _activeClouds.Add(newCloud);
    }
}
