/*
 * Maps string ids to delegates that build an Entity at a grid position; registering an id again
 * replaces its delegate.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace MagicPixelEngine;
public static class EntityFactory
{
    static readonly Dictionary<string, Func<Vector2I, Simulation, Entity>> _map = new();

    public static void Register(string id, Func<Vector2I, Simulation, Entity> ctor)
        => _map[id] = ctor;

    public static Entity Make(string id, Vector2I pos, Simulation sim)
    {
        // An id with no registered delegate throws ArgumentException instead of returning null.
        if (!_map.TryGetValue(id, out var ctor))
            throw new ArgumentException($"No entity registered as '{id}'");
        return ctor(pos, sim);
    }
}
