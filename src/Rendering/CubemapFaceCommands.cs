/*
 * Renders the surroundings of an eye point into the six faces of a cube render target. Each face
 * has its own recorded command buffer, and a shared buffer draws the floor. Callers clear the face
 * buffers, record each renderer once through AddMesh, then call Render for each capture. Face
 * index c follows CubemapFace order, both in the cast to CubemapFace and in the 1 << c face mask.
 * On Direct3D11 the faces are drawn straight into the target through GL matrices; on every other
 * device a supplied camera renders each face with the buffers attached.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicFoV.Rendering
{
    internal sealed class CubemapFaceCommands : IDisposable
    {
        static readonly int MasterTransforms = Shader.PropertyToID("TS_Zone_MasterTransformBuffer");
        static readonly int CameraPosition = Shader.PropertyToID("_WorldSpaceCameraPos");
        static readonly int MeshOffset = Shader.PropertyToID("TS_Zone_AssetMeshRendererOffset");
        /// <summary>
        /// View basis rows used only by RenderFacesDirectly, holding right, up and the backward
        /// axis, which is opposite the look direction; face 0 looks along +X because its back axis
        /// is left.
        /// </summary>
        static readonly Vector3[] Right = { Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left };
        static readonly Vector3[] Up = { Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down };
        static readonly Vector3[] Back = { Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward };
        static readonly Quaternion[] Rotations =
        {
            Quaternion.Euler(0, 90, 0), Quaternion.Euler(0, -90, 0),
            Quaternion.Euler(-90, 0, 0), Quaternion.Euler(90, 0, 0),
            Quaternion.identity, Quaternion.Euler(0, -180, 0)
        };
        readonly CommandBuffer[] _faces = new CommandBuffer[6];
        readonly CommandBuffer _floor = new CommandBuffer { name = "FoV capture floor" };
        readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        public bool UsesCamera { get; } = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11;

        public CubemapFaceCommands()
        {
            for (int c = 0; c < _faces.Length; c++) _faces[c] = new CommandBuffer { name = "FoV capture face " + c };
        }

        public void Clear() { foreach (CommandBuffer face in _faces) face.Clear(); }

        /// <summary>
        /// Each face gets its own instance offset, offset + c * faceStride, and its own 5-uint
        /// argument record; for rendererIndex 2 and face 3 the record starts at ((2 * 6) + 3) * 5 *
        /// 4 = 300 bytes, so args must hold six records per renderer index.
        /// </summary>
        public void AddMesh(Mesh mesh, int submesh, Material material, int rendererIndex, int offset,
            int faceStride, ComputeBuffer transforms, GraphicsBuffer args)
        {
            _properties.SetBuffer(MasterTransforms, transforms);
            for (int c = 0; c < 6; c++)
            {
                _properties.SetInt(MeshOffset, offset + (c * faceStride));
                _faces[c].DrawMeshInstancedIndirect(mesh, submesh, material, 0, args,
                    ((rendererIndex * 6) + c) * 5 * sizeof(uint), _properties);
            }
        }

        public void Render(Camera camera, Vector3 eye, float range, RenderTexture target, Mesh floor, Material floorMaterial)
        {
            bool hasGeometry = floor != null;
            _floor.Clear();
            // The floor buffer is rebuilt on every call, with the mesh centred under the eye at y
            // = -0.5 and stretched to four times the range; range 10 gives 40 by 40 units.
            if (hasGeometry)
                _floor.DrawMesh(floor, Matrix4x4.TRS(new Vector3(eye.x, -.5f, eye.z),
                    Quaternion.identity, new Vector3(range * 4, 1, range * 4)), floorMaterial, 0, 0);
            if (!UsesCamera)
            {
                RenderFacesDirectly(camera, eye, target, hasGeometry);
                return;
            }
            // With no floor mesh the face buffers are not attached, and one call renders all six
            // faces, since 63 is the mask with bits 0 to 5 set.
            if (!hasGeometry)
            {
                camera.transform.position = eye;
                if (!camera.RenderToCubemap(target, 63)) throw new InvalidOperationException("Empty-zone cubemap failed.");
                return;
            }
            for (int c = 0; c < 6; c++)
            {
                camera.transform.SetPositionAndRotation(eye, Rotations[c]);
                CommandBuffer commands = _faces[c];
                camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, commands);
                // The nested finally blocks detach both buffers even when rendering throws, so
                // neither stays attached to the camera.
                try
                {
                    camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, _floor);
                    try { if (!camera.RenderToCubemap(target, 1 << c)) throw new InvalidOperationException("Rendering the FoV cubemap face failed."); }
                    finally { camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, _floor); }
                }
                finally { camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, commands); }
            }
        }

        void RenderFacesDirectly(Camera camera, Vector3 eye, RenderTexture target, bool hasGeometry)
        {
            Matrix4x4 projection = Matrix4x4.Perspective(90, 1, camera.nearClipPlane, camera.farClipPlane);
            // The active target, the global camera position and the culling flag are saved here
            // and restored in finally, together with the GL matrix stack.
            RenderTexture previous = RenderTexture.active;
            Vector4 previousCamera = Shader.GetGlobalVector(CameraPosition);
            bool previousInvert = GL.invertCulling;
            GL.PushMatrix();
            try
            {
                GL.invertCulling = true;
                Shader.SetGlobalVector(CameraPosition, eye);
                for (int c = 0; c < 6; c++)
                {
                    Graphics.SetRenderTarget(target, 0, (CubemapFace)c);
                    // Every face is cleared even without geometry, so an empty capture still
                    // leaves a defined cubemap.
                    GL.Clear(true, true, camera.backgroundColor);
                    if (!hasGeometry) continue;
                    Matrix4x4 view = Matrix4x4.identity;
                    view.SetRow(0, ViewRow(Right[c], eye));
                    view.SetRow(1, ViewRow(Up[c], eye));
                    view.SetRow(2, ViewRow(Back[c], eye));
                    GL.modelview = view;
                    GL.LoadProjectionMatrix(projection);
                    Graphics.ExecuteCommandBuffer(_faces[c]);
                    // The floor is skipped on the upward face (2) when the eye is above 0.05 and
                    // on the downward face (3) when it is below -1.05; an eye at y = 2 draws it on
                    // every face except face 2.
                    if ((c != 2 || eye.y <= .05f) && (c != 3 || eye.y >= -1.05f)) Graphics.ExecuteCommandBuffer(_floor);
                }
            }
            finally
            {
                GL.invertCulling = previousInvert; GL.PopMatrix();
                RenderTexture.active = previous; Shader.SetGlobalVector(CameraPosition, previousCamera);
            }
        }

        /// <summary>
        /// The fourth component moves the eye to the origin: axis (0, 0, -1) with eye (1, 2, 3)
        /// gives 3.
        /// </summary>
        static Vector4 ViewRow(Vector3 axis, Vector3 eye) { return new Vector4(axis.x, axis.y, axis.z, -Vector3.Dot(axis, eye)); }
        public void Dispose() { foreach (CommandBuffer face in _faces) face.Release(); _floor.Release(); }
    }
}
