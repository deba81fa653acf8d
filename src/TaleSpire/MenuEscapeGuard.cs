/*
 * Adds a Harmony prefix to the board tool's escape handler that skips the handler whenever the
 * given predicate returns true. The predicate is kept in a static field because the prefix is
 * static, so the most recently built guard's predicate is the one used. Dispose removes the prefix
 * and clears the predicate only if it still belongs to this guard.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TSDynamicFoV.TaleSpire
{
    /// <summary>
    /// Keeps TaleSpire's native board-tool Escape dispatcher from activating Menu while
    /// a pass-through gesture is active. Only this mod's explicit suppression predicate
    /// vetoes the original method; every other Escape path remains untouched.
    /// </summary>
    internal sealed class MenuEscapeGuard : IDisposable
    {
        /// <summary>
        /// Shared by all guards; the prefix reads it on every escape press.
        /// </summary>
        private static Func<bool> _suppressEscape;

        private readonly Func<bool> _localSuppressEscape;
        private readonly Harmony _harmony = new Harmony( "com.dalritra.talespire.dynamicfov.escape." + Guid.NewGuid().ToString( "N" ) );
        private MethodInfo _escapeHandler;

        public MenuEscapeGuard( Func<bool> suppressEscape, ManualLogSource log )
        {
            _localSuppressEscape = suppressEscape;
            _suppressEscape = suppressEscape;

            try
            {
                MethodInfo handler = AccessTools.Method( typeof( BoardToolManager ), "ControllerManager_OnEscapePress" );
                if ( handler != null )
                {
                    _harmony.Patch( handler, prefix: new HarmonyMethod( typeof( MenuEscapeGuard ), nameof( AllowEscapeMenu ) ) );
                    _escapeHandler = handler;
                }
            }
            catch ( Exception ex )
            {
                log?.LogWarning( "FoV Escape suppression hook unavailable: " + ex.Message );
            }
        }

        private static bool AllowEscapeMenu()
        {
            // Returning false skips the original handler; a null predicate or a false result lets
            // it run.
            return _suppressEscape?.Invoke() != true;
        }

        public void Dispose()
        {
            // The static field is cleared only if a newer guard has not replaced it.
            if ( ReferenceEquals( _suppressEscape, _localSuppressEscape ) )
                _suppressEscape = null;
            if ( _escapeHandler != null )
            {
                // Only this guard's prefix, found by its Harmony id, is removed; errors are
                // ignored so Dispose always finishes.
                try { _harmony.Unpatch( _escapeHandler, HarmonyPatchType.Prefix, _harmony.Id ); }
                catch { }
                _escapeHandler = null;
            }
        }
    }
}
