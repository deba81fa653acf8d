/*
 * Binds every add-on option into a BepInEx config file and repairs what was stored. Undefined enum
 * values and non-finite floats fall back to their defaults, and flag entries gate one-time
 * migrations of old hotkeys and old range defaults. The constructor order matters: validation and
 * migrations need their entries bound first, and the capture range sync reads the vision range
 * after its migration. With autosave off, the cubemap resolution entry is read as raw text and
 * rebound as an enum, and retired keys are deleted. Clamped properties give consumers in-range
 * values whatever the entries hold.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TSDynamicFoV.Config;

public enum VisionSourceMode
{
    Auto,
    SelectedOnly,
    OwnedCreatures,
    ActiveParty
}

public enum DragUpdateMode
{
    Smooth = 0,
    Reduced = 1,
    OnStop = 2,
    Immediate = 3,
    Smooth60Hz = 4
}

public enum FoVRenderBackend
{
    /// <summary>Mod-owned shadow rendering (shadow maps + PCSS).</summary>
    Custom = 0,
    /// <summary>Native TaleSpire / Unity shadows.</summary>
    Native = 1
}

/// <summary>
/// Soft = PCF-filtered native shadows, Hard = 1-tap native shadows.
/// </summary>
public enum NativeShadowQuality
{
    Soft = 0,
    Hard = 1
}

public enum PcfQuality
{
    Fast1Tap = 0,
    Balanced5Tap = 1,
    Smooth9Tap = 2,
    Pcss = 3
}

public enum PcssRenderResolution
{
    Full = 0,
    Half = 1
}

/// <summary>
/// Shadow cubemap face resolution. Higher = crisper shading edges, more atlas memory and slightly more GPU bandwidth.
/// </summary>
public enum CubemapResolutionOption
{
    /// <summary>
    /// Underlying values equal the face size in pixels, e.g. (int)Res512 is 512.
    /// </summary>
    Res256 = 256,
    Res512 = 512,
    Res1024 = 1024
}

public enum UiLanguage
{
    En,
    Ru
}

/// <summary>
/// Typed BepInEx configuration for TSDynamicFoV.
/// </summary>
public sealed class FoVSettings
{
    /// <summary>Universal shadow anti-acne defaults.</summary>
    public const float DepthBias = 0.02f;
    /// <summary>
    /// These are fixed constants rather than config entries; keys of the same names are deleted
    /// from the file by RemoveObsoleteSettings.
    /// </summary>
    public const float SlopeBias = 0.015f;
    public const float EdgeSoftness = 0.02f;
    public const float PcfRadius = 0.02f;
    public const float PcssSourceRadius = 0.5f;

    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<UiLanguage> Language { get; }
    public ConfigEntry<KeyCode> ToggleHotkey { get; }
    public ConfigEntry<KeyCode> SettingsHotkey { get; }
    public ConfigEntry<FoVRenderBackend> RenderBackend { get; }
    public ConfigEntry<NativeShadowQuality> NativeShadows { get; }
    public ConfigEntry<VisionSourceMode> SourceMode { get; }
    /// <summary>In GM mode with SourceMode = Auto, preview FoV from the selected miniature.</summary>
    public ConfigEntry<bool> GmPreviewSelected { get; }
    public ConfigEntry<float> DefaultVisionRangeTiles { get; }
    public ConfigEntry<float> CaptureRangeTiles { get; }
    public ConfigEntry<float> RangeFadeTiles { get; }
    public ConfigEntry<PcfQuality> PcfQualityMode { get; }
    public ConfigEntry<PcssRenderResolution> PcssResolution { get; }
    public ConfigEntry<float> SelfRevealRadius { get; }
    public ConfigEntry<CubemapResolutionOption> CubemapResolution { get; }
    public ConfigEntry<int> MaxCapturesPerFrame { get; }
    public ConfigEntry<DragUpdateMode> DragMode { get; }
    public ConfigEntry<float> FadeSpeed { get; }

    public FoVSettings(ConfigFile config)
    {
        if (config == null)
        {
            throw new System.ArgumentNullException(nameof(config));
        }

        // Section and key strings identify stored values, so changing one makes Bind create a
        // fresh entry with its default instead of reading the existing value.
        Enabled = config.Bind(
            "Общие",
            "Enabled",
            defaultValue: true,
            description: "Enables or disables dynamic Field of View.");

        Language = config.Bind(
            "Общие",
            "Language",
            UiLanguage.En,
            "In-game settings UI language: En (English) or Ru (Russian).");
        // A stored value that is not a defined member is reset to En.
        if (Language.Value != UiLanguage.En && Language.Value != UiLanguage.Ru)
        {
            Language.Value = UiLanguage.En;
        }

        ToggleHotkey = config.Bind(
            "Общие",
            "ToggleHotkey",
            defaultValue: KeyCode.Home,
            description: "Hotkey to toggle Field of View on/off.");

        SettingsHotkey = config.Bind(
            "Общие",
            "SettingsHotkey",
            defaultValue: KeyCode.End,
            description: "Hotkey to open/close the TSDynamicFoV settings window.");

        RenderBackend = config.Bind(
            "Рендер",
            "RenderBackend",
            FoVRenderBackend.Custom,
            "Local FoV shadow renderer: Custom (mod shadow maps / PCSS) or Native (TaleSpire / Unity native shadows).");
        if (RenderBackend.Value != FoVRenderBackend.Custom && RenderBackend.Value != FoVRenderBackend.Native)
        {
            RenderBackend.Value = FoVRenderBackend.Custom;
        }

        NativeShadows = config.Bind(
            "Рендер",
            "NativeShadows",
            NativeShadowQuality.Soft,
            "Shadow filter in Native render mode: Soft (PCF) or Hard (1-tap).");
        if (NativeShadows.Value != NativeShadowQuality.Soft && NativeShadows.Value != NativeShadowQuality.Hard)
        {
            NativeShadows.Value = NativeShadowQuality.Soft;
        }

        // Flag entry: once true, the F8/F9 to Home/End remap never runs again, so a user who later
        // picks F8 or F9 on purpose keeps it.
        var migratedHotkeys = config.Bind(
            "Общие",
            "MigratedHotkeysToHomeEnd",
            defaultValue: false,
            "Internal one-time migration flag for default hotkeys from F8/F9 to Home/End.");
        // Only the exact old defaults are remapped; any other key the user chose is left alone.
        if (!migratedHotkeys.Value)
        {
            if (ToggleHotkey.Value == KeyCode.F8)
            {
                ToggleHotkey.Value = KeyCode.Home;
            }

            if (SettingsHotkey.Value == KeyCode.F9)
            {
                SettingsHotkey.Value = KeyCode.End;
            }

            migratedHotkeys.Value = true;
        }

        SourceMode = config.Bind(
            "Источники зрения",
            "SourceMode",
            VisionSourceMode.Auto,
            "Miniature vision source selection mode: Auto, SelectedOnly, OwnedCreatures, ActiveParty.");

        GmPreviewSelected = config.Bind(
            "Источники зрения",
            "GmPreviewSelected",
            true,
            "In GM mode (with SourceMode = Auto), preview FoV from the selected miniature.");

        // ClampedDefaultVisionRange applies the same 4 to 60 bounds in code.
        DefaultVisionRangeTiles = config.Bind(
            "Источники зрения",
            "DefaultVisionRangeTiles",
            60f,
            new ConfigDescription(
                "Default vision range in tiles (1 tile = 5 ft).",
                new AcceptableValueRange<float>(4f, 60f)));

        CaptureRangeTiles = config.Bind(
            "Источники зрения",
            "CaptureRangeTiles",
            60f,
            new ConfigDescription(
                "Maximum shadow-cubemap capture radius in tiles.",
                new AcceptableValueRange<float>(10f, 60f)));

        RangeFadeTiles = config.Bind(
            "Источники зрения",
            "RangeFadeTiles",
            2.5f,
            new ConfigDescription(
                "Soft fade width at the outer vision range edge in tiles.",
                new AcceptableValueRange<float>(0.2f, 10f)));

        PcfQualityMode = config.Bind(
            "Точность и края",
            "PcfQuality",
            PcfQuality.Pcss,
            "Shadow edge filtering quality: Fast1Tap (1), Balanced5Tap (4), Smooth9Tap (9), Pcss.");

        PcssResolution = config.Bind(
            "Точность и края",
            "PcssRenderResolution",
            PcssRenderResolution.Full,
            "Screen-space PCSS evaluation resolution: Full (100%) or Half (50% with temporal reconstruction).");

        SelfRevealRadius = config.Bind(
            "Точность и края",
            "SelfRevealRadius",
            0.65f,
            new ConfigDescription(
                "Guaranteed reveal radius around each vision source miniature in tiles.",
                new AcceptableValueRange<float>(0.2f, 2.5f)));

        MaxCapturesPerFrame = config.Bind(
            "Производительность",
            "MaxCapturesPerFrame",
            2,
            new ConfigDescription(
                "Maximum cubemap captures per frame when multiple miniatures move.",
                new AcceptableValueRange<int>(1, 6)));

        DragMode = config.Bind(
            "Производительность",
            "DragUpdateMode",
            DragUpdateMode.Smooth60Hz,
            "Update cadence while dragging a miniature: OnStop, Reduced (15 Hz), Smooth (30 Hz), Smooth60Hz (60 Hz), Immediate.");

        FadeSpeed = config.Bind(
            "Производительность",
            "FadeSpeed",
            8f,
            new ConfigDescription(
                "Transition speed when toggling Field of View on or off.",
                new AcceptableValueRange<float>(1f, 30f)));

        // Runs after all binds. Any enum value that names no member, and any NaN or infinite
        // float, reverts to its declared default. Finite values outside a range pass here, and the
        // Clamped properties bound them.
        ValidateOption(SourceMode);
        ValidateOption(DragMode);
        ValidateOption(PcfQualityMode);
        ValidateOption(PcssResolution);
        ValidateNumber(DefaultVisionRangeTiles);
        ValidateNumber(CaptureRangeTiles);
        ValidateNumber(RangeFadeTiles);
        ValidateNumber(SelfRevealRadius);
        ValidateNumber(FadeSpeed);

        // One-time: a vision range still equal to the old default 24, or a capture range equal to
        // 30, becomes the current default 60; any other value is kept.
        var migratedDefaults = config.Bind(
            "Общие",
            "MigratedDefaultsV012",
            defaultValue: false,
            "Internal migration flag for v0.1.2 range defaults.");
        if (!migratedDefaults.Value)
        {
            MigrateDefault(DefaultVisionRangeTiles, 24f);
            MigrateDefault(CaptureRangeTiles, 30f);
            migratedDefaults.Value = true;
        }

        // The first time this flag is seen, any capture range below 60 is raised to 60, e.g. 30
        // becomes 60.
        var migratedCaptureRange = config.Bind(
            "Общие",
            "MigratedCaptureRangeV115",
            defaultValue: false,
            "Internal migration flag to sync capture range with vision range.");
        if (!migratedCaptureRange.Value)
        {
            if (CaptureRangeTiles.Value < 60f)
            {
                CaptureRangeTiles.Value = 60f;
            }

            migratedCaptureRange.Value = true;
        }
        else if (CaptureRangeTiles.Value < DefaultVisionRangeTiles.Value)
        {
            // On later loads the capture range is kept at least as large as the vision range, e.g.
            // vision 45 and capture 20 give capture 45. The clamp holds the result inside 10 to
            // 60, so vision 4 gives 10.
            CaptureRangeTiles.Value = Mathf.Clamp(DefaultVisionRangeTiles.Value, 10f, 60f);
        }

        // Autosave is turned off so the temporary string bind, removal and rebind of the cubemap
        // key, and the obsolete-key removal don't each write the file; the finally block restores
        // it even on an exception.
        var previousSaveOnConfigSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            var cubemapDefinition = new ConfigDefinition("Производительность", "CubemapResolution");

            // Read the stored value as raw text before rebinding with the enum type.
            var rawCubemap = config.Bind(cubemapDefinition, string.Empty).Value;
            // Removing the string entry frees the definition to be bound again with the enum type;
            // the raw text survives in the local.
            config.Remove(cubemapDefinition);

            CubemapResolution = config.Bind(
                cubemapDefinition,
                CubemapResolutionOption.Res1024,
                new ConfigDescription("Shadow cubemap face resolution (256, 512, 1024)."));

            // Enum.TryParse accepts member names such as Res512 and numeric text such as 512.
            // IsDefined rejects numbers like 300 that name no member, leaving the default 1024.
            if (System.Enum.TryParse(rawCubemap, out CubemapResolutionOption parsedCubemap)
                && System.Enum.IsDefined(typeof(CubemapResolutionOption), parsedCubemap))
            {
                CubemapResolution.Value = parsedCubemap;
            }

            RemoveObsoleteSettings(config);
        }
        finally
        {
            config.SaveOnConfigSet = previousSaveOnConfigSet;
        }
    }

    /// <summary>
    /// Each key is bound before Remove so there is an entry to remove; the empty-string default
    /// only matters for that bind.
    /// </summary>
    private static void RemoveObsoleteSettings(ConfigFile config)
    {
        static void RemoveKeys(ConfigFile config, string section, string[] keys)
        {
            foreach (var key in keys)
            {
                var definition = new ConfigDefinition(section, key);
                config.Bind(definition, string.Empty);
                config.Remove(definition);
            }
        }

        RemoveKeys(
            config,
            "Внешний вид теней",
            new[]
            {
                "ShadowDarkness", "ShadowDesaturation", "ShadowTintR", "ShadowTintG", "ShadowTintB", "ShadowTintA",
            });

        RemoveKeys(
            config,
            "Точность и края",
            new[]
            {
                "DepthBias", "SlopeBias", "EdgeSoftness", "PcfRadius", "PcssSourceRadius",
                "SimplifyRoofs", "PcssTemporalFilter", "EyeHeightOffset",
            });
    }

    /// <summary>
    /// Example: an int cast stored as 7 in a four-member enum is not defined, so the entry reverts
    /// to its Bind default.
    /// </summary>
    private static void ValidateOption<T>(ConfigEntry<T> entry) where T : struct, System.Enum
    {
        if (!System.Enum.IsDefined(typeof(T), entry.Value))
        {
            entry.Value = (T)entry.DefaultValue!;
        }
    }

    /// <summary>
    /// Only NaN and infinity are replaced; finite values outside the range are left for the Clamped
    /// properties.
    /// </summary>
    private static void ValidateNumber(ConfigEntry<float> entry)
    {
        if (!float.IsFinite(entry.Value))
        {
            entry.Value = (float)entry.DefaultValue!;
        }
    }

    /// <summary>
    /// Only an exact match with oldDefault is replaced by the current default, so user-chosen
    /// values stay.
    /// </summary>
    private static void MigrateDefault<T>(ConfigEntry<T> entry, T oldDefault)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(entry.Value, oldDefault))
        {
            entry.Value = (T)entry.DefaultValue!;
        }
    }

    /// <summary>
    /// These clamps repeat the config ranges, so consumers get in-range values even if an entry
    /// holds something outside them.
    /// </summary>
    public float ClampedDefaultVisionRange => Mathf.Clamp(DefaultVisionRangeTiles.Value, 4f, 60f);
    public float ClampedCaptureRange => Mathf.Clamp(CaptureRangeTiles.Value, 10f, 60f);
    public float ClampedRangeFade => Mathf.Clamp(RangeFadeTiles.Value, 0.2f, 10f);
    public float ClampedSelfRevealRadius => Mathf.Clamp(SelfRevealRadius.Value, 0.2f, 2.5f);
    public int ClampedMaxCapturesPerFrame => Mathf.Clamp(MaxCapturesPerFrame.Value, 1, 6);
    public float ClampedFadeSpeed => Mathf.Clamp(FadeSpeed.Value, 1f, 30f);

    /// <summary>
    /// Any value other than 256 or 512 maps to 1024, the entry default.
    /// </summary>
    public int GetCubemapResolutionPixels()
    {
        return CubemapResolution.Value switch
        {
            CubemapResolutionOption.Res256 => 256,
            CubemapResolutionOption.Res512 => 512,
            _ => 1024
        };
    }

    /// <summary>
    /// The values repeat the Bind defaults by hand, so a default changed in the constructor must be
    /// changed here too. Language is left as it is.
    /// </summary>
    public void ResetToDefaults()
    {
        Enabled.Value = true;
        ToggleHotkey.Value = KeyCode.Home;
        SettingsHotkey.Value = KeyCode.End;
        RenderBackend.Value = FoVRenderBackend.Custom;
        NativeShadows.Value = NativeShadowQuality.Soft;
        SourceMode.Value = VisionSourceMode.Auto;
        GmPreviewSelected.Value = true;
        DefaultVisionRangeTiles.Value = 60f;
        CaptureRangeTiles.Value = 60f;
        RangeFadeTiles.Value = 2.5f;
        PcfQualityMode.Value = PcfQuality.Pcss;
        PcssResolution.Value = PcssRenderResolution.Full;
        SelfRevealRadius.Value = 0.65f;
        CubemapResolution.Value = CubemapResolutionOption.Res1024;
        DragMode.Value = DragUpdateMode.Smooth60Hz;
        MaxCapturesPerFrame.Value = 2;
        FadeSpeed.Value = 8f;
    }

}
