/*
 * Reads the game's board, camera, client and creature state and turns it into a flat list of
 * VisionCandidate values with estimated eye positions. Every public call catches failures and
 * returns a neutral answer instead: false, null, 0 or an empty buffer. CollectVisionCandidates
 * chooses the creatures that give vision in the current mode. The list of matching assets is
 * cached briefly and keyed on its inputs, while eye positions are recomputed on every call through
 * ComputeEyeWorldPosition, which keeps its own per-creature cache. ClearCaches empties all of this
 * state.
 */
using System.Collections.Generic;
using System.Reflection;

using Bounce;
using Bounce.Singletons;
using Bounce.Unmanaged;

using TSDynamicFoV.Config;
using TSDynamicFoV.Core;

using DataModel;

using UnityEngine;
using UnityEngine.EventSystems;

using TMPro;

namespace TSDynamicFoV.TaleSpire
{
    /// <summary>
    /// All reads against TaleSpire's asset/session layer live here so the platform
    /// assumptions stay in one place.
    /// </summary>
    public static class TaleSpireVisionBridge
    {
        /// <summary>
        /// The roster lasts 0.15 s of unscaled time; at 60 frames a second, about nine calls share
        /// one rebuild.
        /// </summary>
        private const float CandidateRosterTtlSeconds = 0.15f;

        /// <summary>
        /// Holds the string form of each creature id, so building candidates does not create a new
        /// string on every call; it is emptied once it reaches 1024 entries.
        /// </summary>
        private static readonly Dictionary<NGuid, string> CreatureIds = new();
        /// <summary>
        /// Private static map from creature to owning players, read by reflection; if the field is
        /// missing this is null, and AnyOwnerLimited falls back to per-creature lookups.
        /// </summary>
        private static readonly FieldInfo CreatureOwnersField = typeof( CreatureManager ).GetField( "_creatureToOwnersMap", BindingFlags.NonPublic | BindingFlags.Static );

        public static bool IsBoardReady()
        {
            try
            {
                // Every condition must hold, and any exception while checking counts as not ready.
                return SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance
                       && BoardSessionManager.InBoard
                       && BoardSessionManager.HasBoardAndIsInNominalState
                       && BoardSessionManager.CurrentBoardInfo.IsValid
                       && BoardSessionManager.Board != null
                       && BoardSessionManager.BoardPresentation != null
                       && SimpleSingletonBehaviour<ViewPointManager>.HasInstance
                       && SimpleSingletonBehaviour<CameraController>.HasInstance
                       && CameraController.GetCamera() != null
                       && PhotonSimpleSingletonBehaviour<CreaturePresenter>.HasInstance;
            }
            catch
            {
                return false;
            }
        }

        public static BoardPresentation GetBoardPresentation()
        {
            try
            {
                return SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard
                    ? BoardSessionManager.BoardPresentation
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when there is no board; callers pass this counter into
        /// CollectVisionCandidates, where a change forces a roster rebuild.
        /// </summary>
        public static int GetBoardSyncCounter()
        {
            try
            {
                DataModel.Board board = BoardSessionManager.Board;
                return board != null ? board.SyncworthyGameEventsCounter : 0;
            }
            catch
            {
                return 0;
            }
        }

        public static bool IsLocalUserGm()
        {
            try
            {
                return SimpleSingletonBehaviour<LocalClient>.HasInstance && LocalClient.IsInGmMode;
            }
            catch
            {
                return false;
            }
        }

        public static Camera GetMainCamera()
        {
            try
            {
                return SimpleSingletonBehaviour<CameraController>.HasInstance ? CameraController.GetCamera() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Drops all per-board and asset-derived state, so a stale board never keeps feeding vision.
        /// </summary>
        public static void ClearCaches()
        {
            // The roster keys are reset as well: a deadline of -1 and a counter of int.MinValue
            // mean the next collection can never reuse old data.
            CreatureIds.Clear();
            EyeHeightCache.Clear();
            CachedRoster.Clear();
            RosterLimit = null;
            RosterValidUntil = -1f;
            RosterBoardCounter = int.MinValue;
        }

        /// <summary>Fills <paramref name="buffer"/> with vision candidates; empty when nothing applies.</summary>
        public static void CollectVisionCandidates( VisionSourceMode mode, bool isGmMode, float eyeHeightOffset, bool includeNames, List<VisionCandidate> buffer, int boardSyncCounter = 0 )
        {
            // The buffer is cleared first, so every early return leaves it empty instead of
            // holding the last result.
            buffer.Clear();
            if ( !PhotonSimpleSingletonBehaviour<CreaturePresenter>.HasInstance || !SimpleSingletonBehaviour<LocalClient>.HasInstance )
                return;

            try
            {
                CreatureGuid selected = LocalClient.SelectedCreatureId;
                PlayerGuid localPlayer = LocalPlayer.Id;
                SimpleSingletonBehaviour<VisionLimitManager>.TryGetInstance( out VisionLimitManager visionLimit );
                // True when the local player's own vision is limited; this then marks every
                // candidate as limited.
                bool localLimited = visionLimit != null && visionLimit.GetPlayerVisionLimitState( localPlayer );

                // SelectedOnly mode, or Auto while in GM mode, uses just the selected creature and
                // skips the roster cache completely.
                bool selectedOnly = mode == VisionSourceMode.SelectedOnly || ( mode == VisionSourceMode.Auto && isGmMode );
                if ( selectedOnly )
                {
                    // Only one token (the selected one) is a candidate.
                    CreatureBoardAsset asset = null;
                    if ( selected.Value != NGuid.Empty && CreaturePresenter.TryGetAsset( selected, ref asset ) )
                    {
                        // The owner map is only fetched for a GM whose own vision is not limited,
                        // because only then must other players' limits be checked per creature.
                        Dictionary<CreatureGuid, HashSet<PlayerGuid>> owners = isGmMode && visionLimit != null && !localLimited
                            ? CreatureOwnersField?.GetValue( null ) as Dictionary<CreatureGuid, HashSet<PlayerGuid>>
                            : null;
                        if ( TryReadCandidate( asset, selected, localPlayer, mode, isGmMode, visionLimit, localLimited, owners, out CachedCandidateEntry only ) )
                            AppendCandidate( only, eyeHeightOffset, includeNames, buffer );
                    }
                    return;
                }

                // The multi-token roster is rebuilt only when this changes or its short lifetime
                // runs out, NOT every frame; in between only positions of the cached assets are refreshed.
                float now = Time.unscaledTime;
                // Reuse needs every input to match the one that built the roster, and names must
                // not be requested; a name request always rebuilds. For example, selecting another
                // creature changes RosterSelected and forces a rebuild even within 0.15 s.
                bool canReuse = !includeNames
                                && now < RosterValidUntil
                                && RosterBoardCounter == boardSyncCounter
                                && RosterSelected == selected
                                && RosterPlayer.Value == localPlayer.Value
                                && ReferenceEquals( RosterLimit, visionLimit )
                                && RosterMode == mode
                                && RosterGmMode == isGmMode
                                && RosterLocalLimited == localLimited;
                if ( canReuse )
                {
                    // A destroyed Unity asset compares equal to null, so a single dead asset in
                    // the cache forces a full rebuild.
                    for ( int i = 0; i < CachedRoster.Count; i++ )
                    {
                        if ( CachedRoster[i].Asset == null )
                        {
                            canReuse = false;
                            break;
                        }
                    }
                }

                if ( !canReuse )
                {
                    // The roster is made invalid before the loop, so if the loop throws, the catch
                    // leaves nothing that could be reused.
                    RosterValidUntil = -1f; // never reuse a partially-built roster
                    CachedRoster.Clear();

                    Dictionary<CreatureGuid, HashSet<PlayerGuid>> owners = isGmMode && visionLimit != null && !localLimited
                        ? CreatureOwnersField?.GetValue( null ) as Dictionary<CreatureGuid, HashSet<PlayerGuid>>
                        : null;

                    foreach ( CreatureBoardAsset asset in CreaturePresenter.GetTempReadOnlyViewOfAllCreatureAssets() )
                    {
                        if ( TryReadCandidate( asset, selected, localPlayer, mode, isGmMode, visionLimit, localLimited, owners, out CachedCandidateEntry entry ) )
                            CachedRoster.Add( entry );
                    }

                    // The keys are written only after the roster is fully built, which ties it to
                    // exactly these inputs.
                    RosterValidUntil = now + CandidateRosterTtlSeconds;
                    RosterBoardCounter = boardSyncCounter;
                    RosterPlayer = localPlayer;
                    RosterLimit = visionLimit;
                    RosterSelected = selected;
                    RosterMode = mode;
                    RosterGmMode = isGmMode;
                    RosterLocalLimited = localLimited;
                }

                // Hot path: refresh live position from each cached (still-alive) asset.
                for ( int i = 0; i < CachedRoster.Count; i++ )
                {
                    CachedCandidateEntry cached = CachedRoster[i];
                    if ( cached.Asset == null )
                        continue;
                    AppendCandidate( cached, eyeHeightOffset, includeNames, buffer );
                }
            }
            catch
            {
                // On any failure both the output and the roster are emptied, so no half-built data
                // reaches the caller or a later call.
                buffer.Clear();
                CachedRoster.Clear();
                RosterValidUntil = -1f;
            }
        }

        /// <summary>
        /// Decides whether one asset gives vision and gathers its flags. The selected creature
        /// always qualifies, owned creatures qualify in OwnedCreatures mode or in Auto outside GM
        /// mode, and party members only in ActiveParty mode. Explicitly hidden creatures are
        /// dropped unless in GM mode.
        /// </summary>
        private static bool TryReadCandidate( CreatureBoardAsset asset, CreatureGuid selected, PlayerGuid player, VisionSourceMode mode, bool isGmMode, VisionLimitManager visionLimit, bool localLimited, Dictionary<CreatureGuid, HashSet<PlayerGuid>> owners, out CachedCandidateEntry entry )
        {
            entry = default;
            if ( asset == null || asset.CreatureId.Value == NGuid.Empty )
                return false;

            CreatureGuid id = asset.CreatureId;
            bool isSelected = id == selected;
            // Ownership counts control by the local client, or, when the player id is not empty,
            // control or ownership by that player.
            bool isOwned = ( mode == VisionSourceMode.OwnedCreatures || ( mode == VisionSourceMode.Auto && !isGmMode ) )
                           && ( LocalClient.HasControlOfCreature( id ) || player.Value != NGuid.Empty && ( CreatureManager.PlayerCanControlCreature( player, id ) || CreatureManager.DoesPlayerOwnCreature( player, id ) ) );
            bool isParty = mode == VisionSourceMode.ActiveParty && CreatureManager.CreatureIsInActiveParty( id );
            if ( !isSelected && !isOwned && !isParty )
                return false;

            // A creature is limited when the local player is limited or, for a GM, when any of its
            // owners has a vision limit.
            bool limited = localLimited || ( isGmMode && visionLimit != null && AnyOwnerLimited( id, owners, visionLimit ) );
            bool isHidden = false;
            bool hasNativeRange = false;
            float nativeRange = 0f;
            CreatureDataV4 data = default;
            if ( SimpleSingletonBehaviour<CreatureManager>.HasInstance && CreatureManager.TryGetCreatureData( id, ref data ) )
            {
                isHidden = data.StateFlags.ExplicitlyHidden;
                if ( isHidden && !isGmMode )
                    return false;

                // The native range is read only for limited creatures; a negative or infinite
                // value is treated as no range.
                if ( limited )
                {
                    CreatureDataV4.Range range = data.GetRangeForActiveMorph();
                    nativeRange = range.ToFloat();
                    hasNativeRange = nativeRange >= 0f && !float.IsInfinity( nativeRange );
                }
            }

            if ( !CreatureIds.TryGetValue( id.Value, out string textId ) )
            {
                // The id-string cache is emptied completely at 1024 entries and then refills as
                // creatures are seen.
                if ( CreatureIds.Count >= 1024 )
                    CreatureIds.Clear();
                textId = id.Value.ToString();
                CreatureIds.Add( id.Value, textId );
            }

            entry = new CachedCandidateEntry
            {
                Asset = asset,
                TextId = textId,
                IsSelected = isSelected,
                IsOwned = isOwned,
                IsParty = isParty,
                IsHidden = isHidden,
                NativeRange = nativeRange,
                HasNativeRange = hasNativeRange,
                Limited = limited,
            };
            return true;
        }

        /// <summary>
        /// The eye position is recomputed on every call, even for cached roster entries, so moving
        /// tokens are tracked without a rebuild; a blank name becomes "Creature".
        /// </summary>
        private static void AppendCandidate( in CachedCandidateEntry entry, float eyeHeightOffset, bool includeNames, List<VisionCandidate> buffer )
        {
            Vector3 eye = ComputeEyeWorldPosition( entry.Asset, eyeHeightOffset );
            string name = null;
            if ( includeNames )
            {
                name = entry.Asset.Name;
                name = string.IsNullOrWhiteSpace( name ) ? "Creature" : name.Trim();
            }

            buffer.Add( new VisionCandidate(
                entry.TextId,
                name,
                eye.x, eye.y, eye.z,
                entry.IsSelected,
                entry.IsOwned,
                entry.IsParty,
                entry.IsHidden,
                entry.NativeRange,
                entry.HasNativeRange,
                entry.Limited ) );
        }

        /// <summary>
        /// With an owner map, a creature missing from it has no owners and is not limited; without
        /// the map, the per-creature player list from the creature manager is checked instead.
        /// </summary>
        private static bool AnyOwnerLimited( CreatureGuid id, Dictionary<CreatureGuid, HashSet<PlayerGuid>> owners, VisionLimitManager visionLimit )
        {
            if ( owners != null )
            {
                if ( !owners.TryGetValue( id, out HashSet<PlayerGuid> set ) )
                    return false;
                foreach ( PlayerGuid player in set )
                {
                    if ( visionLimit.GetPlayerVisionLimitState( player ) )
                        return true;
                }
            }
            else if ( CreatureManager.TryGetCreaturesKeysIds( id, out PlayerGuid[] players ) )
            {
                foreach ( PlayerGuid player in players )
                {
                    if ( visionLimit.GetPlayerVisionLimitState( player ) )
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Per-creature eye measurements, keyed by raw id; emptied completely once it reaches 1024
        /// entries.
        /// </summary>
        private static readonly Dictionary<NGuid, EyeHeightCacheEntry> EyeHeightCache = new();
        /// <summary>
        /// The cached roster; the fields below record the inputs that built it and are compared
        /// before any reuse.
        /// </summary>
        private static readonly List<CachedCandidateEntry> CachedRoster = new( 32 );
        private static float RosterValidUntil = -1f;
        private static int RosterBoardCounter = int.MinValue;
        private static CreatureGuid RosterSelected;
        private static VisionSourceMode RosterMode;
        private static bool RosterGmMode;
        private static bool RosterLocalLimited;
        private static PlayerGuid RosterPlayer;
        private static VisionLimitManager RosterLimit;

        /// <summary>
        /// Everything about a candidate except its eye position, which changes as the asset moves.
        /// </summary>
        private struct CachedCandidateEntry
        {
            public CreatureBoardAsset Asset;
            public string TextId;
            public bool IsSelected;
            public bool IsOwned;
            public bool IsParty;
            public bool IsHidden;
            public float NativeRange;
            public bool HasNativeRange;
            public bool Limited;
        }

        /// <summary>
        /// The pose a measurement was taken at, the measured head offset, and the times for the
        /// settle reading and the next posture check.
        /// </summary>
        private struct EyeHeightCacheEntry
        {
            public Vector3 BasePos;
            public Quaternion Rotation;
            public float Scale;
            public CreatureMorph Morph;
            public float HeightAboveBase;
            public Vector2 HorizontalOffset;
            public float SettleAt;
            public bool Settled;
            public float NextProneCheckAt;
        }

        /// <summary>
        /// Measures the head hook relative to the creature's base and caches it; without a hook it
        /// uses 1.25 times the scale, so scale 2 with offset 0.1 puts the eye 2.6 above the base.
        /// </summary>
        private static Vector3 ComputeEyeWorldPosition( CreatureBoardAsset asset, float eyeHeightOffset )
        {
            Vector3 basePos = asset.transform.position;

            float scale = 1f;
            // Scale is at least 0.25; if it cannot be read, 1 is used.
            try { scale = Mathf.Max( 0.25f, asset.Scale ); }
            catch { scale = 1f; }

            CreatureMorph activeMorph = null;
            try { asset.TryGetActiveMorph( ref activeMorph ); }
            catch { activeMorph = null; }

            Transform hook = null;
            try { hook = asset.HookHead; }
            catch { hook = null; }

            if ( hook != null )
            {
                NGuid creatureId = asset.CreatureId.Value;
                Quaternion rotation = asset.transform.rotation;
                // Sideways head offset is allowed up to 0.35 per unit of scale above 1: scale 1
                // gives 0, so no shift, and scale 3 gives 0.7.
                float maxHorizontalOffset = Mathf.Max( 0f, ( scale - 1f ) * 0.35f );
                float now = Time.unscaledTime;

                // A snapshot is fresh when the morph object is the same, scale is within 0.001,
                // the base has moved at most 0.02 units (0.0004 squared), and rotation is within 1
                // degree; rotation is ignored when no sideways offset is allowed.
                bool hasFreshSnapshot = EyeHeightCache.TryGetValue( creatureId, out EyeHeightCacheEntry prior )
                                        && ReferenceEquals( prior.Morph, activeMorph )
                                        && Mathf.Abs( prior.Scale - scale ) <= 0.001f
                                        && ( prior.BasePos - basePos ).sqrMagnitude <= 0.0004f
                                        && ( maxHorizontalOffset <= 0f
                                             || Quaternion.Angle( prior.Rotation, rotation ) <= 1f );

                float heightAboveBase;
                Vector2 horizontalOffset;
                if ( hasFreshSnapshot )
                {
                    // The first reading may be taken while the asset is still animating; once it
                    // has stayed put for 0.35 s, the hook is read once more and the entry is
                    // marked settled.
                    if ( !prior.Settled && now >= prior.SettleAt )
                    {
                        // The asset has not moved since its first reading: take the settled head hook position.
                        Vector3 eye = hook.position;
                        prior.HeightAboveBase = Mathf.Max( 0.2f, eye.y - basePos.y );
                        prior.HorizontalOffset = maxHorizontalOffset > 0f
                            ? Vector2.ClampMagnitude( new Vector2( eye.x - basePos.x, eye.z - basePos.z ), maxHorizontalOffset )
                            : Vector2.zero;
                        prior.Settled = true;
                        prior.NextProneCheckAt = now + 0.5f;
                        EyeHeightCache[ creatureId ] = prior;
                    }
                    else if ( prior.Settled && now >= prior.NextProneCheckAt )
                    {
                        // Settled long ago; still notice a later stand/prone change cheaply
                        // (twice a second) instead of never rebuilding the cache again.
                        prior.NextProneCheckAt = now + 0.5f;
                        Vector3 eye = hook.position;
                        float measured = Mathf.Max( 0.2f, eye.y - basePos.y );
                        // Only a change of more than 0.22 replaces the stored height: with 1.5
                        // stored, a reading of 1.6 is ignored, while 0.9 replaces it.
                        if ( Mathf.Abs( measured - prior.HeightAboveBase ) > 0.22f )
                        {
                            prior.HeightAboveBase = measured;
                            prior.HorizontalOffset = maxHorizontalOffset > 0f
                                ? Vector2.ClampMagnitude( new Vector2( eye.x - basePos.x, eye.z - basePos.z ), maxHorizontalOffset )
                                : Vector2.zero;
                        }
                        EyeHeightCache[ creatureId ] = prior;
                    }

                    heightAboveBase = prior.HeightAboveBase;
                    horizontalOffset = prior.HorizontalOffset;
                }
                else
                {
                    // The whole cache is dropped at 1024 entries before a new one is added.
                    if ( EyeHeightCache.Count >= 1024 )
                        EyeHeightCache.Clear();

                    Vector3 eye = hook.position;
                    // Height is at least 0.2, so the eye never sits at or below the base.
                    heightAboveBase = Mathf.Max( 0.2f, eye.y - basePos.y );
                    horizontalOffset = maxHorizontalOffset > 0f
                        ? Vector2.ClampMagnitude( new Vector2( eye.x - basePos.x, eye.z - basePos.z ), maxHorizontalOffset )
                        : Vector2.zero;

                    EyeHeightCache[ creatureId ] = new EyeHeightCacheEntry
                    {
                        BasePos = basePos,
                        Rotation = rotation,
                        Scale = scale,
                        Morph = activeMorph,
                        HeightAboveBase = heightAboveBase,
                        HorizontalOffset = horizontalOffset,
                        SettleAt = now + 0.35f,
                        Settled = false,
                        NextProneCheckAt = now + 0.5f,
                    };
                }

                // The caller's offset is added on top of the measured height.
                float eyeY = basePos.y + heightAboveBase + eyeHeightOffset;
                return new Vector3( basePos.x + horizontalOffset.x, eyeY, basePos.z + horizontalOffset.y );
            }

            return basePos + Vector3.up * ( 1.25f * scale + eyeHeightOffset );
        }

        /// <summary>
        /// True only when the selected UI object has a focused TextMeshPro or legacy input field;
        /// no event system, no selection or any error gives false.
        /// </summary>
        public static bool IsTextInputFocused()
        {
            try
            {
                EventSystem es = EventSystem.current;
                if ( es == null )
                    return false;
                GameObject go = es.currentSelectedGameObject;
                if ( go == null )
                    return false;
                if ( go.GetComponent<TMP_InputField>() is { } tmp && tmp.isFocused )
                    return true;
                if ( go.GetComponent<UnityEngine.UI.InputField>() is { } ui && ui.isFocused )
                    return true;
            }
            catch
            {
                // ignore
            }

            return false;
        }
    }
}
