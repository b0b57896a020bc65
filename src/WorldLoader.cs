/*
 * Loads a level scene, adds it as a child, has LevelSpawner fill the simulation from it, first
 * from its textures and then from its layout, and then queues the instance for freeing.
 */
using Godot;
using System.Diagnostics.Metrics;
using MagicPixelEngine;

public partial class WorldLoader : Node
{

    public void SpawnLevel0(MagicPixelEngine.Simulation simulation)
    {
        var packedScene = ResourceLoader.Load<PackedScene>("res://scenes/LevelFunnySnowLand.tscn", null, ResourceLoader.CacheMode.Reuse);
        if (packedScene == null)
        {
            GD.PushError("Não encontrei a cena: res://scenes/LevelFunnySnowLand.tscn");
            return;
        }

        var level = packedScene.Instantiate();
        AddChild(level);
        LevelSpawner.SpawnFromTextures(level, simulation);
        LevelSpawner.SpawnLevel(level, simulation);

        // Limpa a cena
        level.QueueFree();
    }
}
