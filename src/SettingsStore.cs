/*
 * Keeps one UserSettings resource in memory, loaded once from the user data folder and written
 * back by Save. A missing file, or one whose Version differs from EXPECTED_VERSION, is replaced
 * with fresh defaults that are saved immediately. Save failures only raise warnings.
 */
using Godot;
using MagicPixelEngine;
using System;
using System.IO;

public static class SettingsStore
{
	private const string SETTINGS_PATH = "user://user_settings.tres";
	private const int EXPECTED_VERSION = 1;

	public static UserSettings Current { get; private set; }

	public static void LoadIfNeeded()
	{
		if (Current != null) return;

		// Tenta carregar; se houver mismatch de versão, recria defaults.
		var loaded = ResourceLoader.Load<UserSettings>(SETTINGS_PATH, null, ResourceLoader.CacheMode.Reuse);
		if (loaded == null || loaded.Version != EXPECTED_VERSION)
		{
			Current = new UserSettings { Version = EXPECTED_VERSION };
			EnsureUserDirFor(SETTINGS_PATH);
			var err = ResourceSaver.Save(Current, SETTINGS_PATH);
			if (err != Error.Ok) GD.PushWarning($"Falha ao criar settings: {err}");
		}
		else
		{
			Current = loaded;
			// Segurança: se por algum motivo quiser garantir que a lista exista
			if (Current.Recent == null) Current.Recent = new();
		}
	}

	public static void Save()
	{
		EnsureUserDirFor(SETTINGS_PATH);
		var err = ResourceSaver.Save(Current, SETTINGS_PATH);
		if (err != Error.Ok) GD.PushWarning($"Falha ao salvar settings: {err}");
	}

	private static void EnsureUserDirFor(string path)
	{
		var dir = Path.GetDirectoryName(path.Replace("user://", ""));
		if (string.IsNullOrEmpty(dir)) return;
		var global = ProjectSettings.GlobalizePath("user://" + dir);
		DirAccess.MakeDirRecursiveAbsolute(global);
	}
}
