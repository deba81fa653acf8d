/*
 * Pure selection and timing logic for vision. SelectActiveSources filters candidate creatures by
 * mode into a caller-supplied list of at most 12 entries. It gives each entry a sight range
 * clamped between 1 tile and the capture range. The remaining methods size the capture range, pace
 * captures while a creature moves, and derive a clear-colour value from the capture range.
 */
using System;
using System.Collections.Generic;
using TSDynamicFoV.Config;

namespace TSDynamicFoV.Core {
  /// <summary>
  /// A null id or name becomes empty, and a candidate with a blank id is never selected.
  /// </summary>
  public readonly struct VisionCandidate {
    public readonly string Id, Name;
    public readonly float EyeX, EyeY, EyeZ, NativeRangeTiles;
    public readonly bool IsSelected, IsOwnedOrControlled, IsInActiveParty, IsHidden, HasNativeRange, IsVisionLimitActive;
    public VisionCandidate(string id, string name, float eyeX, float eyeY, float eyeZ, bool isSelected, bool isOwnedOrControlled, bool isInActiveParty, bool isHidden, float nativeRangeTiles, bool hasNativeRange, bool isVisionLimitActive = false) {
      Id = id ?? string.Empty; Name = name ?? string.Empty; EyeX = eyeX; EyeY = eyeY; EyeZ = eyeZ;
      IsSelected = isSelected; IsOwnedOrControlled = isOwnedOrControlled; IsInActiveParty = isInActiveParty; IsHidden = isHidden;
      NativeRangeTiles = nativeRangeTiles; HasNativeRange = hasNativeRange; IsVisionLimitActive = isVisionLimitActive;
    }
  }

  public readonly struct ResolvedVisionSource {
    public readonly string Id, Name;
    public readonly float EyeX, EyeY, EyeZ, EffectiveRangeTiles; public readonly bool UsingVisionLimitRange;
    public ResolvedVisionSource(string id, string name, float eyeX, float eyeY, float eyeZ, float effectiveRangeTiles, bool usingVisionLimitRange) {
      Id = id ?? string.Empty; Name = name ?? string.Empty; EyeX = eyeX; EyeY = eyeY; EyeZ = eyeZ;
      EffectiveRangeTiles = effectiveRangeTiles; UsingVisionLimitRange = usingVisionLimitRange;
    }
  }

  public static class FoVLogic {
    public const int MaxSupportedSources = 12;

    private const double CaptureTimeTolerance = 0.0005;

    /// <summary>
    /// The output list is cleared first, so it ends empty on null or empty candidates or a
    /// non-positive maxSources.
    /// </summary>
    public static void SelectActiveSources(IReadOnlyList<VisionCandidate> candidates, VisionSourceMode mode, bool isGmMode, bool gmPreviewSelected, float defaultRangeTiles, float captureRangeTiles, int maxSources, List<ResolvedVisionSource> output) {
      if (output == null) throw new ArgumentNullException("output");
      output.Clear();
      if (candidates == null || candidates.Count == 0 || maxSources <= 0) return;

      int limit = Math.Min(maxSources, MaxSupportedSources);
      switch (mode) {
        case VisionSourceMode.SelectedOnly:
          // In this mode hidden creatures are included only for a GM.
          AddMatching(candidates, output, limit, defaultRangeTiles, captureRangeTiles, CandidateFilter.SelectedOnly, false, isGmMode);
          break;
        case VisionSourceMode.OwnedCreatures:
          AddMatchingPrioritizingSelected(candidates, output, limit, defaultRangeTiles, captureRangeTiles, CandidateFilter.Owned, isGmMode);
          // A GM who owns nothing falls back to the selected creatures when preview is on.
          if (output.Count == 0 && isGmMode && gmPreviewSelected) AddMatching(candidates, output, limit, defaultRangeTiles, captureRangeTiles, CandidateFilter.SelectedOnly, false, isGmMode);
          break;
        case VisionSourceMode.ActiveParty:
          AddMatchingPrioritizingSelected(candidates, output, limit, defaultRangeTiles, captureRangeTiles, CandidateFilter.Party, isGmMode);
          break;
        default:
          // In the default mode, a GM sees through selected creatures only when preview is on. A
          // player uses owned creatures, and selected non-hidden ones if none are owned.
          if (isGmMode) {
            if (gmPreviewSelected) AddMatching(candidates, output, limit, defaultRangeTiles, captureRangeTiles, CandidateFilter.SelectedOnly, false, isGmMode);
          } else {
            AddMatchingPrioritizingSelected(candidates, output, limit, defaultRangeTiles, captureRangeTiles, CandidateFilter.Owned, false);
            if (output.Count == 0) AddMatching(candidates, output, limit, defaultRangeTiles, captureRangeTiles, CandidateFilter.SelectedNonHidden, false, false);
          }
          break;
      }
    }

    private enum CandidateFilter { SelectedOnly, Owned, Party, SelectedNonHidden }

    /// <summary>
    /// onlySelected narrows any filter to selected candidates, and SelectedNonHidden excludes
    /// hidden ones whatever includeHidden says.
    /// </summary>
    private static bool MatchesFilter(in VisionCandidate c, CandidateFilter filter, bool onlySelected, bool includeHidden) {
      if (onlySelected && !c.IsSelected) return false;
      switch (filter) {
        case CandidateFilter.SelectedOnly: return c.IsSelected && (!c.IsHidden || includeHidden);
        case CandidateFilter.Owned: return c.IsOwnedOrControlled && (!c.IsHidden || includeHidden);
        case CandidateFilter.Party: return c.IsInActiveParty && (!c.IsHidden || includeHidden);
        case CandidateFilter.SelectedNonHidden: return c.IsSelected && !c.IsHidden;
        default: return false;
      }
    }

    /// <summary>
    /// Selected matches go first and the rest fill up after them. With a limit of 2 and owned A, B
    /// and C where only B is selected, the result is B then A.
    /// </summary>
    private static void AddMatchingPrioritizingSelected(IReadOnlyList<VisionCandidate> candidates, List<ResolvedVisionSource> output, int maxSources, float defaultRangeTiles, float captureRangeTiles, CandidateFilter filter, bool includeHidden) {
      AddMatching(candidates, output, maxSources, defaultRangeTiles, captureRangeTiles, filter, true, includeHidden);
      if (output.Count < maxSources) AddMatching(candidates, output, maxSources, defaultRangeTiles, captureRangeTiles, filter, false, includeHidden);
    }

    private static void AddMatching(IReadOnlyList<VisionCandidate> candidates, List<ResolvedVisionSource> output, int maxSources, float defaultRangeTiles, float captureRangeTiles, CandidateFilter filter, bool onlySelected, bool includeHidden) {
      for (int i = 0; i < candidates.Count && output.Count < maxSources; i++) {
        VisionCandidate c = candidates[i];
        if (string.IsNullOrWhiteSpace(c.Id) || !MatchesFilter(in c, filter, onlySelected, includeHidden)) continue;
        if (!float.IsFinite(c.EyeX) || !float.IsFinite(c.EyeY) || !float.IsFinite(c.EyeZ)) continue;

        bool duplicate = false;
        // Ids are compared ignoring case, which also stops the second pass from adding a candidate
        // twice.
        for (int j = 0; j < output.Count; j++) if (string.Equals(output[j].Id, c.Id, StringComparison.OrdinalIgnoreCase)) { duplicate = true; break; }
        if (duplicate) continue;

        // A creature's own range is used only when its vision limit is active and the range is
        // finite and not negative. Otherwise the default range applies.
        bool usingNativeRange = c.IsVisionLimitActive && c.HasNativeRange && float.IsFinite(c.NativeRangeTiles) && c.NativeRangeTiles >= 0f;
        float requestedRange = usingNativeRange ? c.NativeRangeTiles : defaultRangeTiles;
        float captureLimit = Math.Max(1f, captureRangeTiles);
        // A default of 30 with capture 20 gives 20, and a native range of 0 gives 1. A capture of
        // 0.5 is raised to 1, so the range can only be 1.
        float effectiveRange = Math.Clamp(requestedRange, 1f, captureLimit);
        output.Add(new ResolvedVisionSource(c.Id, c.Name, c.EyeX, c.EyeY, c.EyeZ, effectiveRange, usingNativeRange));
      }
    }

    public static float ComputeEffectiveCaptureRange(float configuredCaptureRange, float maxActiveSourceRange) {
      // Adds two tiles of margin over the farthest source, kept between 10 and the configured
      // value clamped to 10–60. A source of 12 with configured 80 gives 14, and a source of 3
      // gives 10.
      return Math.Clamp(maxActiveSourceRange + 2f, 10f, Math.Clamp(configuredCaptureRange, 10f, 60f));
    }

    public static double GetMovementCaptureInterval(DragUpdateMode mode) {
      switch (mode) {
        case DragUpdateMode.Smooth60Hz: return 1.0 / 60.0;
        case DragUpdateMode.Smooth: return 1.0 / 30.0;
        case DragUpdateMode.Reduced: return 1.0 / 15.0;
        default: return 0;
      }
    }

    /// <summary>
    /// Distances are squared, so 0.0001 is 1 cm and 0.0025 is 5 cm. Immediate mode captures any
    /// move over 5 cm without waiting for a deadline.
    /// </summary>
    public static bool ShouldCaptureMovement(DragUpdateMode mode, float distanceSq, double secondsSinceMotion, double secondsUntilCapture) {
      // Capture once immediately at grab/release, including releases whose final transform differs by only a few centimeters.
      if (secondsSinceMotion >= 0.08) return distanceSq > 0.0001f;
      if (mode == DragUpdateMode.Immediate) return distanceSq > 0.0025f;
      double tolerance = mode == DragUpdateMode.Smooth60Hz ? CaptureTimeTolerance : 0;
      // The other modes wait for their deadline, and only 60 Hz may fire up to half a millisecond
      // early.
      if (secondsUntilCapture > tolerance) return false;
      switch (mode) {
        case DragUpdateMode.Smooth60Hz: return distanceSq > 0.0001f;             // 1 cm movement threshold.
        case DragUpdateMode.Smooth: return distanceSq > 0.01f;                   // 10 cm movement threshold.
        case DragUpdateMode.Reduced: return distanceSq > 0.0289f;                // 17 cm movement threshold.
        default: return false;
      }
    }

    public static double AdvanceMovementCaptureDeadline(double deadline, double now, double interval) {
      // Keeps the cadence when a capture is on time and resets it when late. With an interval of
      // 1/30 s and deadline 1.000, a call at 1.010 gives about 1.033, but a call at 1.5 gives
      // about 1.533 rather than a run of catch-up captures.
      return deadline > now - interval && deadline <= now + CaptureTimeTolerance ? deadline + interval : now + interval;
    }

    public static float ComputeClearColorChannel(float captureRange) {
      // Grows with the square of the range: a capture range of 10 gives 301.
      return 3f * captureRange * captureRange + 1f;
    }
  }
}
