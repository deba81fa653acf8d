// Stand-in for the Unity engine's cameras, lights, command buffers and immediate drawing: plain records, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    public enum LightType { Point = 2 }
    public enum LightShadows { Hard = 1, Soft }
    public enum LightRenderMode { ForcePixel = 1 }

    /// <summary>Command buffers attached to a camera or light, per event, in the order added.</summary>
    internal sealed class AttachedBuffers
    {
        readonly List<(int Event, CommandBuffer Buffer)> _list = new List<(int, CommandBuffer)>();
        internal void Add(int evt, CommandBuffer buffer) => _list.Add((evt, buffer ?? throw new ArgumentNullException(nameof(buffer))));
        internal void Remove(int evt, CommandBuffer buffer) => _list.RemoveAll(p => p.Event == evt && p.Buffer == buffer);
        internal CommandBuffer[] Get(int evt) => _list.Where(p => p.Event == evt).Select(p => p.Buffer).ToArray();
        internal RenderCommand[] AllCommands() => _list.SelectMany(p => p.Buffer.Commands).ToArray();
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        readonly AttachedBuffers _buffers = new AttachedBuffers();
        float? _aspect;

        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>The player settings' path is forward.</summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public DepthTextureMode depthTextureMode { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Always the whole screen's width (and pixelHeight the screen's height), unlike Unity,
        /// where these give the camera's viewport in pixels as set by its rect and any target
        /// texture; scaledPixelWidth and scaledPixelHeight simply repeat them here.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>The transform's inverse with z flipped: the camera looks down its negative z axis.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add((int)evt, buffer);
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Remove((int)evt, buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.Get((int)evt);

        /// <summary>Records the render (with the commands of every attached buffer) in Graphics.Commands; fails for a target that is not a cube.</summary>
        public bool RenderToCubemap(RenderTexture cubemap) => RenderToCubemap(cubemap, 63);

        public bool RenderToCubemap(RenderTexture cubemap, int faceMask)
        {
            if (cubemap == null || cubemap.dimension != TextureDimension.Cube || !cubemap.Create()) return false;
            Graphics.Record("Camera.RenderToCubemap", this, cubemap, faceMask, _buffers.AllCommands());
            return true;
        }

        /// <summary>The frame's rendering: each enabled camera on an active object raises onPreRender, then onPostRender.</summary>
        internal static void RenderCameras()
        {
            // Cameras come in whatever order FindObjectsOfType returns them, with no sorting by
            // depth as in Unity, and nothing is drawn between the two callbacks.
            foreach (Camera c in FindObjectsOfType<Camera>(false))
            {
                if (!c.isActiveAndEnabled) continue;
                onPreRender?.Invoke(c);
                onPostRender?.Invoke(c);
            }
        }
    }

    public sealed class Light : Behaviour
    {
        readonly AttachedBuffers _buffers = new AttachedBuffers();

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int cullingMask { get; set; } = -1;
        public bool useViewFrustumForShadowCasterCull { get; set; } = true;
        public LightRenderMode renderMode { get; set; }

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.Add((int)evt, buffer);
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.Remove((int)evt, buffer);
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => _buffers.Get((int)evt);
    }

    /// <summary>Immediate calls, kept in order in Commands (GL calls too) for hosts to read.</summary>
    public static class Graphics
    {
        public static readonly List<RenderCommand> Commands = new List<RenderCommand>();
        internal static void Record(string name, params object[] args) => Commands.Add(new RenderCommand(name, args));

        /// <summary>Copies the data, as the device does; the buffers must be made for copying and be the same size.</summary>
        public static void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest)
        {
            if ((source.target & GraphicsBuffer.Target.CopySource) == 0 || (dest.target & GraphicsBuffer.Target.CopyDestination) == 0)
                throw new ArgumentException("CopyBuffer needs a CopySource source and a CopyDestination destination.");
            if (source.count * source.stride != dest.count * dest.stride) throw new ArgumentException("CopyBuffer needs buffers of the same size.");
            dest.CopyFrom(source);
            Record(nameof(CopyBuffer), source, dest);
        }

        /// <summary>
        /// Only records the call, so no texel data moves, unlike Unity, which copies the given
        /// element and mip of src into dst.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) =>
            Record(nameof(CopyTexture), src, srcElement, srcMip, dst, dstElement, dstMip);

        /// <summary>
        /// Records the buffer with a snapshot of its command list instead of running the commands
        /// at once as Unity does; later Add or Clear calls on the buffer leave the snapshot as it
        /// was.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => Record(nameof(ExecuteCommandBuffer), buffer, buffer.Commands.ToArray());

        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face)
        {
            RenderTexture.active = rt;
            Record(nameof(SetRenderTarget), rt, mipLevel, face);
        }
    }

    public static class GL
    {
        static readonly Stack<(Matrix4x4, Matrix4x4)> Stack = new Stack<(Matrix4x4, Matrix4x4)>();
        static Matrix4x4 s_projection = Matrix4x4.identity;

        public static bool invertCulling { get; set; }
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static void PushMatrix() => Stack.Push((modelview, s_projection));
        public static void PopMatrix() { if (Stack.Count > 0) { var (m, p) = Stack.Pop(); modelview = m; s_projection = p; } }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { s_projection = mat; Graphics.Record("GL.LoadProjectionMatrix", mat); }
        /// <summary>
        /// Only recorded, unlike Unity, which clears the active render target right away.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Graphics.Record("GL.Clear", clearDepth, clearColor, backgroundColor);

        internal static void ResetState() { Stack.Clear(); s_projection = modelview = Matrix4x4.identity; invertCulling = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeLighting = 6, BeforeForwardOpaque = 10, AfterForwardAlpha = 17, BeforeImageEffects = 18 }
    public enum LightEvent { AfterShadowMap = 1 }
    public enum BuiltinRenderTextureType { PropertyName = -4, RenderTexture = -2, BindableTexture = -1, CurrentActive = 1, CameraTarget = 2 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Vulkan = 21 }
    public enum TextureDimension { Tex2D = 2, Cube = 4, CubeArray = 6 }
    public enum ShadowSamplingMode { CompareDepths }

    /// <summary>One recorded rendering call: the method's name and the objects passed (the stand-in's read-back for hosts).</summary>
    public readonly struct RenderCommand
    {
        public RenderCommand(string name, object[] args) { Name = name; Args = args; }
        public string Name { get; }
        public object[] Args { get; }
        public override string ToString() => Name + "(" + string.Join(", ", Args) + ")";
    }

    /// <summary>A render target: a built-in one, a temporary one by property id, or a texture (readable by hosts).</summary>
    public readonly struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Type = type; NameID = -1; Texture = null; }
        public RenderTargetIdentifier(int nameID) { Type = BuiltinRenderTextureType.PropertyName; NameID = nameID; Texture = null; }
        public RenderTargetIdentifier(Texture tex)
        {
            Type = tex is RenderTexture ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.BindableTexture;
            NameID = -1; Texture = tex;
        }

        public BuiltinRenderTextureType Type { get; }
        public int NameID { get; }
        public Texture Texture { get; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public bool Equals(RenderTargetIdentifier o) => Type == o.Type && NameID == o.NameID && ReferenceEquals(Texture, o.Texture);
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Type, NameID, Texture);
        public override string ToString() => Texture is object ? Texture.name : Type == BuiltinRenderTextureType.PropertyName ? "id " + NameID : Type.ToString();
    }

    /// <summary>Records each command, with its name and the objects passed, in Commands; property blocks are copied when recorded.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public List<RenderCommand> Commands { get; } = new List<RenderCommand>();
        void Add(string command, params object[] args) => Commands.Add(new RenderCommand(command, args));

        public void Clear() => Commands.Clear();
        public void Release() => Commands.Clear();
        public void Dispose() => Release();
        public override string ToString() => name;

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties = null) =>
            Add(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties?.Copy());
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties) =>
            Add(nameof(DrawMeshInstancedIndirect), mesh, submeshIndex, material, shaderPass, bufferWithArgs, argsOffset, properties?.Copy());
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat = null, int pass = -1) => Add(nameof(Blit), source, dest, mat, pass);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => Add(nameof(GetTemporaryRT), nameID, width, height, depthBuffer, filter, format, readWrite);
        public void ReleaseTemporaryRT(int nameID) => Add(nameof(ReleaseTemporaryRT), nameID);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add(nameof(SetRenderTarget), rt);
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace) => Add(nameof(SetRenderTarget), rt, mipLevel, cubemapFace);
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) =>
            Add(nameof(SetRenderTarget), rt, mipLevel, cubemapFace, depthSlice);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Add(nameof(SetViewProjectionMatrices), view, proj);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add(nameof(SetGlobalTexture), nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Add(nameof(SetGlobalVector), nameID, value);
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            Add(nameof(DispatchCompute), computeShader, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);
        public void SetShadowSamplingMode(RenderTargetIdentifier shadowmap, ShadowSamplingMode mode) => Add(nameof(SetShadowSamplingMode), shadowmap, mode);
    }
}
