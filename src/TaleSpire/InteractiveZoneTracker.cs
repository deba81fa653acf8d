/*
 * Records zones whose scripts send or receive messages as briefly active areas, so camera travel
 * can wait while they animate. A postfix on both zone methods adds or refreshes one entry per zone
 * code, with a box around the zone origin and a deadline 1.75 s ahead. Update, called with the
 * current unscaled time, moves expired entries into a list of just-settled bounds that lasts until
 * the next Update, and then bumps SettleRevision. Callers test a capture box against active zones,
 * getting the newest trigger id, or against just-settled zones.
 */
using System.Collections.Generic;

using BepInEx.Logging;
using DataModel;
using HarmonyLib;
using UnityEngine;

namespace TSDynamicFoV.TaleSpire
{
    /// <summary>
    /// Tracks temporary interaction bounds for ScriptZones and button-driven PropPlayer zones.
    /// TaleSpire drives these animations through ViewPoint focus, so camera travel must wait.
    /// </summary>
    internal static class InteractiveZoneTracker
    {
        /// <summary>
        /// A zone stays active for 1.75 s of unscaled time after its last script message.
        /// </summary>
        private const double AnimationWindowSeconds = 1.75;
        /// <summary>
        /// When this many zones are tracked, the oldest is dropped to make room.
        /// </summary>
        private const int MaxTrackedZones = 32;

        private struct ActiveZone
        {
            public ulong Code;
            public Bounds Bounds;
            public int TriggerId;
            public double ActiveUntil;
        }

        private static Harmony _harmony;
        private static readonly List<ActiveZone> ActiveZones = new( 8 );
        private static readonly List<Bounds> RecentlySettledBounds = new( 8 );
        /// <summary>
        /// Grows with every script message, so a larger trigger id always means a later trigger.
        /// </summary>
        private static int _nextTriggerId;

        /// <summary>
        /// Rises on each Update that settles at least one zone, so callers can compare values to
        /// notice that zones settled.
        /// </summary>
        public static int SettleRevision { get; private set; }

        public static void Initialize( ManualLogSource log )
        {
            // A second Initialize does nothing while patches are in place.
            if ( _harmony != null )
                return;

            try
            {
                _harmony = new Harmony( "com.dalritra.talespire.dynamicfov.interactives" );

                System.Reflection.MethodInfo sendScript = AccessTools.Method( typeof( Zone ), "SendScriptMessage" );
                System.Reflection.MethodInfo receiveMessage = AccessTools.Method( typeof( Zone ), "ReceiveMessage" );
                HarmonyMethod postfix = new( typeof( InteractiveZoneTracker ), nameof( OnZoneScriptActivity ) );

                // Each method is patched only if found, so if one is missing the other still feeds
                // the tracker.
                if ( sendScript != null )
                    _harmony.Patch( sendScript, postfix: postfix );
                if ( receiveMessage != null )
                    _harmony.Patch( receiveMessage, postfix: postfix );
            }
            catch ( System.Exception e )
            {
                log?.LogWarning( "FoV interactive zone tracking unavailable: " + e.Message );
            }
        }

        private static void OnZoneScriptActivity( Zone __instance )
        {
            if ( __instance == null )
                return;

            double activeUntil = Time.unscaledTimeAsDouble + AnimationWindowSeconds;
            Vector3 origin = __instance.Origin;
            // A cube 32 units on each side, centred 8 above the origin on every axis, so it spans
            // from origin minus 8 to origin plus 24 on x, y and z.
            Bounds bounds = new( origin + new Vector3( 8f, 8f, 8f ), new Vector3( 32f, 32f, 32f ) );
            ulong code = __instance.Code;
            int triggerId = ++_nextTriggerId;
            // One entry per zone code: a repeat trigger replaces the box, id and deadline instead
            // of adding a second entry.
            for ( int i = 0; i < ActiveZones.Count; i++ )
            {
                if ( ActiveZones[i].Code == code )
                {
                    ActiveZones[i] = new ActiveZone { Code = code, Bounds = bounds, TriggerId = triggerId, ActiveUntil = activeUntil };
                    return;
                }
            }

            // At 32 entries, the first entry in the list, the oldest one added, is removed.
            if ( ActiveZones.Count >= MaxTrackedZones )
                ActiveZones.RemoveAt( 0 );

            ActiveZones.Add( new ActiveZone { Code = code, Bounds = bounds, TriggerId = triggerId, ActiveUntil = activeUntil } );
        }

        public static void Update( double now, out bool settledAny )
        {
            settledAny = false;
            // The settled list holds only zones that expire during this call.
            RecentlySettledBounds.Clear();
            // The loop runs backwards, so RemoveAt does not skip the next entry.
            for ( int i = ActiveZones.Count - 1; i >= 0; i-- )
            {
                if ( now >= ActiveZones[i].ActiveUntil )
                {
                    RecentlySettledBounds.Add( ActiveZones[i].Bounds );
                    ActiveZones.RemoveAt( i );
                    settledAny = true;
                }
            }
            if ( settledAny )
                SettleRevision++;
        }

        public static bool IntersectsSettledZone( in Bounds captureBounds )
        {
            for ( int i = 0; i < RecentlySettledBounds.Count; i++ )
            {
                if ( RecentlySettledBounds[i].Intersects( captureBounds ) )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Also reports the largest trigger id among the intersecting zones, or 0 when none
        /// intersect.
        /// </summary>
        public static bool IntersectsActiveZone( in Bounds captureBounds, out int maxTriggerId )
        {
            maxTriggerId = 0;
            bool intersects = false;
            for ( int i = 0; i < ActiveZones.Count; i++ )
            {
                ActiveZone zone = ActiveZones[i];
                if ( !zone.Bounds.Intersects( captureBounds ) )
                    continue;

                intersects = true;
                if ( zone.TriggerId > maxTriggerId )
                    maxTriggerId = zone.TriggerId;
            }
            return intersects;
        }

        public static void Clear()
        {
            ActiveZones.Clear();
            RecentlySettledBounds.Clear();
        }

        public static void Shutdown()
        {
            Clear();
            // Removing the patches stops all tracking; Initialize can patch again afterwards.
            _harmony?.UnpatchSelf();
            _harmony = null;
        }
    }
}
