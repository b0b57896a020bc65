using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagicPixelEngine
{
    /// <summary>
    /// Manages a collection of active entities, handles their updates, and filters out dead ones.
    /// Provides factory methods for spawning new entities.
    /// </summary>
    public partial class EntityManager : Node
    {
        /// <summary>
        /// The simulation context that provides access to world buffers and rules.
        /// </summary>
        private Simulation _sim;
        /// <summary>
        /// List of all currently active (or pending deletion) entities.
        /// </summary>
        private readonly List<Entity> _entities = new();
        private readonly Random _random = new();

        public EntityManager(Simulation sim)
        {
            _sim = sim;
            Name = "EntityManager";
        }

        public override void _Ready()
        {
        }

        /// <summary>
        /// Iterates through all entities, updating only those that are still active,
        /// then removes inactive ones.
        /// </summary>
        public void Update()
        {
            // Shuffle-In-Place (Fisher-Yates) to prevent direction bias
            int n = _entities.Count;
            // Each j is drawn from [i, n), so every ordering is equally likely; with zero or one
            // entity the loop does nothing.
            for (int i = 0; i < n - 1; i++)
            {
                int j = _random.Next(i, n);
                (_entities[i], _entities[j]) = (_entities[j], _entities[i]);
            }

            // Walking backwards lets RemoveAt drop an entity without skipping the one that slides
            // into its index.
            for (int i = _entities.Count - 1; i >= 0; i--)
            {
                var e = _entities[i];
                // Inactive entities are removed before they get another update, so an entity that
                // ended last tick is never updated again.
                if (!e.IsActive())
                {
                    _entities.RemoveAt(i);
                    continue;
                }

                // An entity added during its own update lands past index i and is only updated
                // from the next tick.
                e.Update();
            }
        }

        /// <summary>
        /// Factory method: spawns a new entity by type ID at the given position.
        /// Returns null if the position is invalid.
        /// </summary>
        public Entity Spawn(string id, Vector2I pos)
        {
            if (!IsValidSpawnPosition(pos))
                return null;

            var e = EntityFactory.Make(id, pos, _sim);
            _entities.Add(e);
            // Entity is already a Node, so we add it as a child
            AddChild(e);
            return e;
        }

        /// <summary>
        /// Generic spawn that does not require a factory — constructs via reflection.
        /// The type must have a (Vector2I, Simulation) constructor (signature matches Entity base constructor).
        /// </summary>
        public T SpawnEntity<T>(Vector2I pos) where T : Entity
        {
            if (!IsValidSpawnPosition(pos))
                return null;

            // The constructor is found at runtime, so a type without a (Vector2I, Simulation)
            // constructor fails only when spawned, not at compile time.
            var instance = (T)Activator.CreateInstance(typeof(T), [pos, _sim])!;
            _entities.Add(instance);
            AddChild(instance);
            return instance;
        }

        /// <summary>
        /// Directly adds a pre-instantiated entity to the manager's list.
        /// </summary>
        public void AddEntity(Entity e)
        {
            _entities.Add(e);
            AddChild(e);
        }


        /// <summary>
        /// Clears all entities from the manager and calls their Destroy method.
        /// </summary>
        public void Clear()
        {
            // Entities are destroyed but not removed as children here; the list is emptied
            // afterwards.
            foreach (var e in _entities)
                e.Destroy();
            _entities.Clear();
        }

        public int GetEntityCount() => _entities.Count;
        /// <summary>
        /// Returns a copy, so callers may iterate it while Update adds or removes entities.
        /// </summary>
        public List<Entity> GetEntities() => new(_entities);

        /// <summary>
        /// Basic validation: entity must fit on the grid, and the cell must be empty.
        /// </summary>
        private bool IsValidSpawnPosition(Vector2I p)
        {
            // X stops one short of the width because the spawn check also reads the cell at X + 1;
            // for a width of 100, X may be at most 98.
            if (p.X < 0 || p.X >= Globals.SimulationWidth - 1)
                return false;
            if (p.Y < 0 || p.Y >= Globals.SimulationHeight)
                return false;

            // An entity needs two horizontally adjacent empty cells, at X and X + 1.
            return _sim.Buffer.IsEmpty(p.X, p.Y) && _sim.Buffer.IsEmpty(p.X + 1, p.Y);
        }

        /// <summary>
        /// Spawns an entity from a JSON definition.
        /// </summary>
        public Entity SpawnFromDefinition(EntityDefinition def)
        {
            if (!IsValidSpawnPosition(def.Position))
                return null;

            Entity entity = null;
            // A definition without properties falls back to all defaults.
            var props = def.Properties ?? new EntityProperties();

            // Helper to build colour maps once per entity definition
            Dictionary<string, ColourMap> buildColourMaps()
            {
                var maps = new Dictionary<string, ColourMap>();
                if (props.ColourMaps == null) return maps;
                
                foreach (var (group, path) in props.ColourMaps)
                {
                    try {
                        // Groups with a null or empty path are skipped silently.
                        if (!string.IsNullOrEmpty(path))
                            maps[group] = new ColourMap(path);
                    }
                    catch (Exception e) {
                        GD.PrintErr($"Failed to load colour map for group '{group}' at path '{path}': {e.Message}");
                    }
                }
                return maps;
            }

            // Type matching ignores case, so "Rat" and "rat" both spawn a rat; a null Type throws
            // here.
            switch (def.Type.ToLower())
            {
                case "avatar":
                    // The avatar takes only colour maps from the file; speed, gravity and frame
                    // timing keep the config defaults.
                    var avatarConfig = new PixelSpriteConfig {
                        ParticlePathsJson = "res://Assets/particle_paths.json",
                        ColourMaps = buildColourMaps().Any() ? buildColourMaps() : null
                    };
                    entity = new Avatar(def.Position, _sim, MaterialType.STATIC, avatarConfig);
                    break;

                case "dynamite":
                    entity = new DynamiteEntity(def.Position, _sim,
                        bodySpritePath: props.BodySpritePath ?? "res://art/textures/sprites/dynamite/DYNAMITE.png",
                        fuseSpritePath: props.FuseSpritePath ?? "res://art/textures/sprites/dynamite/WOOD.png",
                        materialForPhysics: MaterialType.DYNAMITE,
                        fuseTime: props.FuseTime ?? 4.0f,
                        explosionRadius: props.ExplosionRadius ?? 50,
                        explosionForce: props.ExplosionForce ?? 500f);
                    break;

                case "npc_guard":
                    var guardConfig = new PixelSpriteConfig {
                        ParticlePathsJson = "res://Assets/particle_paths.json",
                        ColourMaps = buildColourMaps().Any() ? buildColourMaps() : null
                    };
                    var npc = new NpcSprite(def.Position, _sim, MaterialType.STATIC, guardConfig);
                    if (props.DesiredDirection.HasValue)
                    {
                        // Only the X component of the requested direction is used.
                        npc.DesiredDirection = props.DesiredDirection.Value.X;
                    }
                    entity = npc;
                    break;

                case "mage":
                    var mageConfig = new PixelSpriteConfig {
                        ParticlePathsJson = "res://Assets/Characters Asesprite/Humans/Mage/particle_paths.json",
                        TicksPerFrame = props.TicksPerFrame ?? 8,
                        MoveSpeed = props.MoveSpeed ?? 2,
                        AffectedByGravity = props.AffectedByGravity ?? false,
                        CanFly = props.CanFly ?? false,
                        ColourMaps = buildColourMaps().Any() ? buildColourMaps() : null
                    };
                    entity = new Avatar(def.Position, _sim, MaterialType.STATIC, mageConfig);
                    break;

                case "rat":
                    var ratConfig = new PixelSpriteConfig {
                        ParticlePathsJson = "res://Assets/Characters Asesprite/Rats/Rat/particle_paths.json",
                        TicksPerFrame = props.TicksPerFrame ?? 8,
                        MoveSpeed = props.MoveSpeed ?? 1,
                        AffectedByGravity = props.AffectedByGravity ?? true,
                        ColourMaps = buildColourMaps().Any() ? buildColourMaps() : null
                    };
                    entity = new Avatar(def.Position, _sim, MaterialType.STATIC, ratConfig);
                    break;

                case "bird":
                    var birdConfig = new PixelSpriteConfig {
                        ParticlePathsJson = "res://Assets/Characters Asesprite/Animals/Bird/particle_paths.json",
                        TicksPerFrame = props.TicksPerFrame ?? 16,
                        MoveSpeed = props.MoveSpeed ?? 1,
                        AffectedByGravity = props.AffectedByGravity ?? true,
                        CanFly = props.CanFly ?? false,
                        ColourMaps = buildColourMaps().Any() ? buildColourMaps() : null
                    };
                    entity = new Avatar(def.Position, _sim, MaterialType.STATIC, birdConfig);
                    break;

                case "egg":
                    var objectColourMaps = buildColourMaps();
                    entity = new ItemEntity(def.Position, _sim, "res://Assets/Characters Asesprite/Objects/particle_paths.json",
                        objectColourMaps.Any() ? objectColourMaps : null);
                    break;

                default:
                    GD.PrintErr($"Unknown entity type in JSON: '{def.Type}'");
                    return null;
            }

            // A constructor may leave the entity inactive, for example if it could not place
            // itself; it is freed instead of being tracked.
            if (entity == null || !entity.IsActive())
            {
                entity?.QueueFree();
                return null;
            }

            _entities.Add(entity);
            AddChild(entity);
            return entity;
        }
    }
}
