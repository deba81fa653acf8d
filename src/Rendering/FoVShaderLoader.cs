/*
 * Loads the visibility shader from an asset bundle embedded in the assembly and reports the
 * outcome through StatusMessage. Load first discards any earlier bundle, then reads the resource
 * bytes and loads the bundle from memory. It looks for the shader in three ways, and accepts it
 * only if the platform supports it and it has at least 12 passes. Every failure unloads the bundle
 * again, so only a successful load keeps the bundle and the shader that belongs to it.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicFoV.Rendering
{
    public sealed class FoVShaderLoader : IDisposable
    {
        public const string TargetShaderName = "Hidden/TSDynamicFoV/ScreenSpaceFoV";
        const string BundleResourceSuffix = "tsdynamicfov_shaders.bundle";

        AssetBundle _bundle;
        public string StatusMessage { get; private set; } = "Not initialized";
        public Shader FoVShader { get; private set; }
        public bool BundleLoaded { get; private set; }
        public bool IsSupported { get; private set; }

        public bool Load(ManualLogSource logger)
        {
            Dispose();
            try
            {
                var asm = typeof(FoVShaderLoader).Assembly;
                var bundleResourceName = FindBundleResourceName(asm);
                // Manifest resource names carry a namespace and folder prefix, so the first name
                // that ends with the suffix, ignoring case, is used.
                if (string.IsNullOrEmpty(bundleResourceName)) { StatusMessage = "Embedded resource '*" + BundleResourceSuffix + "' not found in DLL"; logger?.LogError(StatusMessage); return false; }
                byte[] bytes;
                using (var s = asm.GetManifestResourceStream(bundleResourceName))
                {
                    if (s == null) { StatusMessage = "Failed to open resource stream '" + bundleResourceName + "'"; logger?.LogError(StatusMessage); return false; }
                    // The checked cast throws for a stream longer than int.MaxValue, and the catch
                    // below handles it.
                    bytes = new byte[checked((int)s.Length)];
                    for (int offset = 0; offset < bytes.Length;)
                    {
                        // Read may return fewer bytes than requested, so the loop continues; a
                        // zero read before the buffer is full means the data is truncated.
                        int read = s.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0) throw new System.IO.EndOfStreamException("Incomplete FoV shader resource.");
                        offset += read;
                    }
                }

                _bundle = AssetBundle.LoadFromMemory(bytes);
                if (_bundle == null) { StatusMessage = "AssetBundle.LoadFromMemory returned null"; logger?.LogError(StatusMessage); return false; }
                BundleLoaded = true;

                // Look the shader up by name, then by asset path, then by enumerating the bundle.
                var shader = _bundle.LoadAsset<Shader>(TargetShaderName);
                if (shader == null) shader = _bundle.LoadAsset<Shader>("Assets/Shaders/TSDynamicFoV.shader");
                if (shader == null)
                {
                    var all = _bundle.LoadAllAssets<Shader>();
                    if (all != null) shader = Array.Find(all, s => s != null && s.name == TargetShaderName);
                }
                // The name check also covers a shader found by path, so a differently named shader
                // at that path is rejected.
                if (shader == null || shader.name != TargetShaderName)
                {
                    StatusMessage = "Shader '" + TargetShaderName + "' not found inside AssetBundle";
                    logger?.LogError(StatusMessage);
                    return false;
                }

                FoVShader = shader;
                IsSupported = shader.isSupported && shader.passCount >= 12;
                if (!IsSupported)
                {
                    StatusMessage = "Shader '" + shader.name + "' is unsupported or lacks one of the 12 required passes";
                    logger?.LogError(StatusMessage);
                    return false;
                }
                StatusMessage = "OK (" + shader.name + ")";
                logger?.LogInfo($"Loaded FoV shader '{shader.name}' from '{bundleResourceName}' ({bytes.Length} bytes).");
                return true;
            }
            catch (Exception ex)
            {
                StatusMessage = "Shader load error: " + ex.Message;
                logger?.LogError($"Failed to load FoV shader bundle: {ex}");
                return false;
            }
            finally
            {
                // On success IsSupported is true and the bundle stays loaded, because Unload(true)
                // would also destroy the shader; every failure, including a shader with too few
                // passes, unloads it and resets BundleLoaded.
                if (!IsSupported && _bundle != null) Dispose();
            }
        }

        static string FindBundleResourceName(Assembly asm)
        {
            var names = asm.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
                if (names[i].EndsWith(BundleResourceSuffix, StringComparison.OrdinalIgnoreCase)) return names[i];
            return null;
        }

        public void Dispose()
        {
            FoVShader = null; BundleLoaded = false; IsSupported = false;
            // Exceptions from unloading are swallowed so the state is always cleared, and
            // StatusMessage keeps its last value.
            if (_bundle != null) { try { _bundle.Unload(true); } catch { } _bundle = null; }
        }
    }
}
