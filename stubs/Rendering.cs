// Stand-in for Unity's renderers, meshes, materials, textures and web requests: plain data, nothing is drawn.
// Not the real Unity. Images are decoded with StbImageSharp; requests are real HTTP GETs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using StbImageSharp;

namespace UnityEngine
{
    public class Shader : Object { }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>RGBA pixels, row by row.</summary>
        public byte[] pixels;
        /// <summary>
        /// textureFormat and mipChain are ignored here, so pixels always holds four bytes per pixel
        /// and no mipmaps, whereas Unity keeps the requested format and builds a mip chain when
        /// mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new byte[width * height * 4];
        }

        /// <summary>Decodes PNG or JPG data; false (and unchanged) on data it can't decode.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = img.Width; height = img.Height; pixels = img.Data;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, (Texture tex, Vector2 scale, Vector2 offset)> _slots;
        public Shader shader { get; set; }

        /// <summary>A material with the given texture slots (host side: what the game's shader declares).</summary>
        public Material(params string[] textureProperties)
        {
            _slots = textureProperties.ToDictionary(p => p, p => ((Texture)null, Vector2.one, Vector2.zero));
        }
        public Material(Material source)
        {
            _slots = new Dictionary<string, (Texture, Vector2, Vector2)>(source._slots);
            shader = source.shader; name = source.name;
        }

        public bool HasProperty(string name) => _slots.ContainsKey(name);
        public Texture GetTexture(string name) => _slots.TryGetValue(name, out var s) ? s.tex : null;
        public Vector2 GetTextureScale(string name) => _slots.TryGetValue(name, out var s) ? s.scale : Vector2.one;
        public Vector2 GetTextureOffset(string name) => _slots.TryGetValue(name, out var s) ? s.offset : Vector2.zero;
        public void SetTexture(string name, Texture value) { if (HasProperty(name)) _slots[name] = (value, _slots[name].scale, _slots[name].offset); }
        public void SetTextureScale(string name, Vector2 value) { if (HasProperty(name)) _slots[name] = (_slots[name].tex, value, _slots[name].offset); }
        public void SetTextureOffset(string name, Vector2 value) { if (HasProperty(name)) _slots[name] = (_slots[name].tex, _slots[name].scale, value); }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _instanced;

        public Material[] sharedMaterials { get => _materials; set { _materials = value; _instanced = false; } }

        /// <summary>The renderer's own copies, made on first use as Unity does.</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced) { _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); _instanced = true; }
                return _materials;
            }
        }
        public Material material => materials.FirstOrDefault();
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public bool isReadable { get; set; } = true;
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return new Bounds();
                Vector3 min = vertices[0], max = vertices[0];
                foreach (Vector3 v in vertices)
                    for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], v[i]); max[i] = Math.Max(max[i], v[i]); }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>
        /// These do nothing, whereas Unity computes bounds, normals and tangents; the bounds getter
        /// above instead rebuilds the box from vertices on every read.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        internal override void OnCloned()
        {
            vertices = (Vector3[])vertices.Clone(); uv = (Vector2[])uv.Clone(); triangles = (int[])triangles.Clone();
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task Task;
        public override bool isDone => Task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        private static readonly HttpClient s_http = new HttpClient();
        private readonly string _url;

        private UnityWebRequest(string url) { _url = url; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public UnityWebRequestAsyncOperation SendWebRequest()
            => new UnityWebRequestAsyncOperation { Task = Fetch() };

        private async Task Fetch()
        {
            try
            {
                // A timeout of 0 or less becomes a five-minute limit here, whereas in Unity 0
                // means no timeout; when the limit is hit, the catch reports ConnectionError with
                // the message Request timeout.
                using var cts = new System.Threading.CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : TimeSpan.FromMinutes(5));
                using HttpResponseMessage response = await s_http.GetAsync(_url, cts.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? "Request timeout" : e.Message;
            }
        }

        public void Dispose() { }
    }
}
