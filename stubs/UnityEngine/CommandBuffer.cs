// Stand-in of Unity's command buffers, for running the plug-in without the game.
// A buffer records what is asked of it; nothing is drawn. The host reads Commands.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class CommandBuffer
    {
        private readonly List<Command> commands = new List<Command>();

        public string name { get; set; }

        // What was recorded since the last Clear.
        public IReadOnlyList<Command> Commands
        {
            get { return commands; }
        }

        public void Clear()
        {
            commands.Clear();
        }

        /// <summary>
        /// Release only empties the list, and the buffer stays usable. In Unity, Release frees the
        /// buffer.
        /// </summary>
        public void Release()
        {
            commands.Clear();
        }

        // Records the draw with a copy of the block's values at this moment.
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology,
            int vertexCount, int instanceCount, MaterialPropertyBlock properties)
        {
            commands.Add(new Command
            {
                Kind = "draw",
                Material = material,
                Pass = shaderPass,
                Topology = topology,
                VertexCount = vertexCount,
                InstanceCount = instanceCount,
                Properties = properties != null ? properties.Snapshot() : new Dictionary<string, object>(),
            });
        }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            commands.Add(new Command { Kind = "target", Target = rt.ToString() });
        }

        /// <summary>
        /// cubemapFace is left out of the recorded target. In Unity, this overload renders into
        /// that face of a cubemap.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice)
        {
            commands.Add(new Command
            {
                Kind = "target",
                Target = rt + " mip " + mipLevel + " slice " + depthSlice,
            });
        }

        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth)
        {
            commands.Add(new Command
            {
                Kind = "target",
                Target = "colors [" + string.Join(", ", Array.ConvertAll(colors, c => c.ToString())) + "] depth " + depth,
            });
        }

        /// <summary>
        /// backgroundColor is not recorded. In Unity, the color is cleared to it.
        /// </summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            commands.Add(new Command
            {
                Kind = "clear",
                Target = (clearColor ? "color" : "") + (clearColor && clearDepth ? "+" : "") + (clearDepth ? "depth" : ""),
            });
        }

        public sealed class Command
        {
            public string Kind; // "draw", "target", "clear"
            public Material Material;
            public int Pass;
            public MeshTopology Topology;
            public int VertexCount;
            public int InstanceCount;
            // draw: the block's values by property name: Vector4, Vector4[] or Texture.
            public IReadOnlyDictionary<string, object> Properties;
            // target: the target(s); clear: what is cleared.
            public string Target;
        }
    }

    // A render texture or one of the camera's own targets.
    public struct RenderTargetIdentifier
    {
        private readonly RenderTexture texture;
        private readonly BuiltinRenderTextureType builtin;

        private RenderTargetIdentifier(RenderTexture texture, BuiltinRenderTextureType builtin)
        {
            this.texture = texture;
            this.builtin = builtin;
        }

        public static implicit operator RenderTargetIdentifier(RenderTexture texture)
        {
            return new RenderTargetIdentifier(texture, default(BuiltinRenderTextureType));
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            return new RenderTargetIdentifier(null, type);
        }

        public override string ToString()
        {
            if (texture != null)
            {
                return texture.ToString();
            }
            return ReferenceEquals(texture, null) ? builtin.ToString() : "destroyed RenderTexture";
        }
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget,
    }

    public enum CameraEvent
    {
        AfterForwardAlpha,
    }

    public enum TextureDimension
    {
        Tex2D,
        Tex3D,
    }
}
