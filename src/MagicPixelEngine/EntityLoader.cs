using Godot;

namespace MagicPixelEngine
{
    public partial class EntityLoader : Node
    {
        /// <summary>
        /// Path to the JSON file defining entities.
        /// </summary>
        [Export] public string SceneFilePath = "res://scene_entities.json";
        
        /// <summary>
        /// Reference to the entity manager to which entities will be added.
        /// Must be set in the Inspector.
        /// </summary>
        [Export] public EntityManager EntityManager;

        /// <summary>
        /// Without a manager there is nowhere to spawn into, so loading is skipped entirely and no
        /// entities appear.
        /// </summary>
        public override void _Ready()
        {
            if (EntityManager == null)
            {
                GD.PrintErr("EntityLoader: EntityManager not set!");
                return;
            }
            LoadEntities();
        }

        public void LoadEntities()
        {
            string jsonText = FileAccess.GetFileAsString(SceneFilePath);
            // A missing file and an empty file are treated the same: an error is logged and
            // nothing is spawned.
            if (string.IsNullOrEmpty(jsonText))
            {
                GD.PrintErr($"EntityLoader: Failed to load or file is empty: {SceneFilePath}");
                return;
            }

            GD.Print($"Loading entities from {SceneFilePath}...");

            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };
            // Property names match regardless of case, so "position" and "Position" in the file
            // both bind. Fields are included because Godot's vectors hold X and Y as fields.
            SceneDefinition sceneDef;
            try
            {
                sceneDef = System.Text.Json.JsonSerializer.Deserialize<SceneDefinition>(jsonText, options);
            }
            catch (System.Text.Json.JsonException e)
            {
                GD.PrintErr($"EntityLoader: Failed to parse entities from JSON: {e.Message}");
                return;
            }

            if (sceneDef?.Entities == null)
            {
                GD.PrintErr("EntityLoader: Failed to parse entities from JSON.");
                return;
            }

            // Each definition is attempted independently; one rejected by position or type does
            // not stop the rest.
            foreach (var def in sceneDef.Entities)
            {
                EntityManager.SpawnFromDefinition(def);
            }
            
            // This counts definitions read, not entities spawned, so it can exceed the number
            // actually placed.
            GD.Print($"Finished loading {sceneDef.Entities.Length} entity definitions.");
        }
    }
}
