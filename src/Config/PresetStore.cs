/*
 * Maps a PresetLibrary of three named shadow presets plus a selected index onto BepInEx config
 * entries, one section per slot with a name and three 0 to 100 percentages. Entries are bound once
 * in the constructor, with the library defaults as fallbacks. Load builds a library from the
 * current values, Apply writes one into memory without saving, and Save applies and then writes
 * the file.
 */
using System;
using BepInEx.Configuration;
using TSDynamicFoV.Presets;

namespace TSDynamicFoV.Config;

/// <summary>Persists the three shadow preset slots and active selection in BepInEx config.</summary>
internal sealed class PresetStore
{
    private readonly ConfigFile _config;
    private readonly ConfigEntry<int> _selection;
    /// <summary>
    /// Always three slots, matching the 0 to 2 selection range and the three presets Load reads.
    /// </summary>
    private readonly Slot[] _slots = new Slot[PresetLibrary.Count];

    public PresetStore(ConfigFile config)
    {
        _config = config;
        var fallback = PresetLibrary.Defaults();
        _selection = config.Bind(
            "Пресеты",
            "Selected",
            fallback.Selected,
            new ConfigDescription(
                "Active shadow preset slot index.",
                new AcceptableValueRange<int>(0, 2)));

        for (var i = 0; i < _slots.Length; i++)
        {
            // Sections are numbered from 1 while slots are indexed from 0, so slot 0 is stored in
            // the section ending in 1.
            var section = $"Пресет {i + 1}";
            var d = fallback[i];
            _slots[i] = new Slot
            {
                Name = config.Bind(section, "Name", d.Name, "Preset display name."),
                Darkness = BindPercent(config, section, "Darkness", d.Darkness),
                Desaturation = BindPercent(config, section, "Desaturation", d.Desaturation),
                CoolTint = BindPercent(config, section, "CoolTint", d.CoolTint),
            };
        }
    }

    public PresetLibrary Load()
    {
        var fallback = PresetLibrary.Defaults();
        ShadowPreset Read(int i)
        {
            var slot = _slots[i];
            // A missing or invalid stored name falls back to that slot's default name; the
            // percentages are passed through as read.
            var n = slot.Name.Value?.Trim();
            return new ShadowPreset(
                ShadowPreset.IsValidName(n) ? n! : fallback[i].Name,
                slot.Darkness.Value,
                slot.Desaturation.Value,
                slot.CoolTint.Value);
        }

        return new PresetLibrary(_selection.Value, Read(0), Read(1), Read(2));
    }

    /// <summary>Writes all slots and selection to memory (BepInEx config save deferred).</summary>
    public void Apply(PresetLibrary library)
    {
        // Autosave is off during the batch so the file is not written on every set; the previous
        // setting is restored even on an exception.
        var previous = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        try
        {
            _selection.Value = library.Selected;
            for (var i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                var p = library[i];
                slot.Name.Value = p.Name;
                slot.Darkness.Value = p.Darkness;
                slot.Desaturation.Value = p.Desaturation;
                slot.CoolTint.Value = p.CoolTint;
            }
        }
        finally
        {
            _config.SaveOnConfigSet = previous;
        }
    }

    public void Save(PresetLibrary library)
    {
        Apply(library);
        // Apply leaves the file unwritten, so this explicit save is what makes the change persist.
        _config.Save();
    }

    private static ConfigEntry<int> BindPercent(ConfigFile config, string section, string key, int value)
    {
        return config.Bind(
            section,
            key,
            value,
            new ConfigDescription(
                "Percentage (0-100).",
                new AcceptableValueRange<int>(0, 100)));
    }

    /// <summary>
    /// Holds the four bound entries of one slot; the constructor sets every field, so the
    /// null-forgiving defaults are never read.
    /// </summary>
    private sealed class Slot
    {
        public ConfigEntry<string> Name = null!;
        public ConfigEntry<int> Darkness = null!;
        public ConfigEntry<int> Desaturation = null!;
        public ConfigEntry<int> CoolTint = null!;
    }
}
