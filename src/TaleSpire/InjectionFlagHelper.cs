using System;

using BepInEx;
using BepInEx.Logging;

using TMPro;

using TSDynamicFoV.Core;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace TSDynamicFoV.TaleSpire
{
    // This is for mods that use code injection to run on game start.
    // It sets the flag needed for code injection mods to be listed in game as such.
    // It also badges the login/account screen loaded mod list, like TaleSpire itself does.
    public static class InjectionFlagHelper
    {
        private const string LoginSceneName = "Login";
        private const string CopyrightTextObjectName = "Copyright Text";

        private static ManualLogSource _logger;
        private static string _modName;
        private static string _modVersion;
        private static TMP_Text _loginText;
        private static bool _addedHeader;

        public static bool IsInitialized { get; private set; }

        public static void Initialize( BaseUnityPlugin plugin, ManualLogSource logger )
        {
            // Repeat calls return here, so the scene events are subscribed only once and the first
            // logger is the one kept.
            if ( IsInitialized )
                return;
            _logger = logger;
            IsInitialized = true;

            try
            {
                // This has its own try block, so a failure is only logged and the badge setup
                // below still runs.
                AppStateManager.UsingCodeInjection = true;
                _logger?.LogInfo( "Set AppStateManager.UsingCodeInjection = true." );
            }
            catch ( Exception e )
            {
                _logger?.LogWarning( "Failed to set AppStateManager.UsingCodeInjection: " + e.Message );
            }

            // Match TaleSpire's login badge: "Name <color=#AAAAAA>(version)</color>".
            BepInPlugin metadata = plugin?.Info?.Metadata;
            // A blank or missing metadata name falls back to a fixed name, and a missing version
            // falls back to a fixed version string; these same values are later used for removal.
            _modName = !string.IsNullOrWhiteSpace( metadata?.Name ) ? metadata!.Name.Trim() : Plugin.PluginName;
            _modVersion = metadata?.Version != null ? metadata.Version.ToString() : Plugin.PluginVersion;

            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;

            // Plugins are normally injected after the first scene loads, so badge the login screen now too.
            try
            {
                Scene active = SceneManager.GetActiveScene();
                // Scene names are compared ordinally, so only an exact, case-sensitive match
                // counts as the login scene.
                if ( string.Equals( active.name, LoginSceneName, StringComparison.Ordinal ) )
                    TryApplyLoginBadge( active );
            }
            catch ( Exception e )
            {
                _logger?.LogWarning( "Failed to inspect active scene for login badge: " + e.Message );
            }
        }

        private static void OnSceneLoaded( Scene scene, LoadSceneMode mode )
        {
            if ( string.Equals( scene.name, LoginSceneName, StringComparison.Ordinal ) )
                TryApplyLoginBadge( scene );
        }

        private static void OnSceneUnloaded( Scene scene )
        {
            if ( string.Equals( scene.name, LoginSceneName, StringComparison.Ordinal ) )
            {
                // The text object goes away with its scene, so the reference is dropped and the
                // header flag reset; the next login load then starts from a fresh text.
                _loginText = null;
                _addedHeader = false;
            }
        }

        private static void TryApplyLoginBadge( Scene scene )
        {
            try
            {
                // Passing true also returns inactive objects, so the text is found even if it is
                // hidden when the scene loads.
                TMP_Text[] texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>( true );
                if ( texts == null )
                    return;

                TMP_Text target = null;
                for ( int i = 0; i < texts.Length; i++ )
                {
                    TMP_Text t = texts[i];
                    if ( t == null )
                        continue;
                    // Only texts in the given scene are considered, so a same-named object in
                    // another loaded scene is skipped; the first match wins.
                    if ( t.gameObject.scene != scene )
                        continue;
                    if ( string.Equals( t.name, CopyrightTextObjectName, StringComparison.Ordinal ) )
                    {
                        target = t;
                        break;
                    }
                }
                if ( target == null )
                    return;

                // Text may be reset when the scene is re-entered; reinject if our entry was stripped.
                if ( !ReferenceEquals( _loginText, target ) )
                {
                    _loginText = target;
                    _addedHeader = false;
                }

                // The formatter returns the new text and reports whether it changed anything and
                // whether it added a header; the text is written back only on a change, so a text
                // that already has this entry is left as it is.
                string next = LoginModListFormatter.AppendModEntry( target.text, _modName, _modVersion, out bool addedHeader, out bool changed );
                if ( changed )
                {
                    target.text = next;
                    // The flag is only ever set here, never cleared by a later pass that added
                    // nothing, so Shutdown still removes a header that an earlier pass added to
                    // this same text object.
                    if ( addedHeader )
                        _addedHeader = true;
                }
            }
            catch ( Exception e )
            {
                _logger?.LogWarning( "Failed to apply login screen mod badge: " + e.Message );
            }
        }

        public static void Shutdown()
        {
            if ( !IsInitialized )
                return;

            try
            {
                // The events are removed before the badge, so a scene load during teardown cannot
                // put the entry back.
                SceneManager.sceneLoaded -= OnSceneLoaded;
                SceneManager.sceneUnloaded -= OnSceneUnloaded;
            }
            catch ( Exception e )
            {
                _logger?.LogWarning( "Failed to unsubscribe scene hooks during InjectionFlagHelper shutdown: " + e.Message );
            }

            try
            {
                if ( _loginText != null )
                {
                    // Removal uses the same name and version that were appended, and removes the
                    // header only if this mod added it.
                    string next = LoginModListFormatter.RemoveModEntry( _loginText.text, _modName, _modVersion, _addedHeader );
                    if ( !string.Equals( _loginText.text, next, StringComparison.Ordinal ) )
                        _loginText.text = next;
                }
            }
            catch ( Exception e )
            {
                _logger?.LogWarning( "Failed to remove login screen mod badge: " + e.Message );
            }

            // All state is reset, so a later Initialize starts from scratch.
            _loginText = null;
            _addedHeader = false;
            _modName = null;
            _modVersion = null;
            _logger = null;
            IsInitialized = false;
        }
    }
}
