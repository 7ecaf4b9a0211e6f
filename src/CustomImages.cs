using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace PelveZa
{
    /// <summary>
    /// Downloads an image from a URL and caches the texture, so a ship (or anything else) with a
    /// custom image only fetches it once.
    /// </summary>
    internal static class ImageCache
    {
        private const int MaxBytes = 8 * 1024 * 1024;

        /// <summary>
        /// How long a URL that failed is left alone for. Failures are remembered so a dead link
        /// is not refetched on every check, but not forever - someone often fixes the
        /// link right after seeing it fail, and that has to work without a restart.
        /// </summary>
        private const float RetryFailedAfter = 60f;

        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, float> Failed = new Dictionary<string, float>();
        private static readonly Dictionary<string, List<Action<Texture2D>>> Pending = new Dictionary<string, List<Action<Texture2D>>>();

        /// <summary>
        /// When an image cannot be loaded, give a reason - it is logged, and for the link the
        /// local player just set, also shown as a message on their own screen.
        /// </summary>
        private static void ReportFailure(string url, string reason)
        {
            TorviRexPlugin.Log("Couldn't load image from " + url + " (" + reason + ")");
            if (url != _localUrl || Time.unscaledTime - _localUrlAt > RetryFailedAfter || Player.m_localPlayer == null)
                return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Couldn't load that image (" + reason + ").\n" +
                "Use a direct link to a .png or .jpg file.");
        }

        /// <summary>The URL the local player just typed, so a failure of THAT link can be said out loud.</summary>
        private static string _localUrl;
        private static float _localUrlAt;

        public static void NoteLocallySet(string url)
        {
            _localUrl = (url ?? "").Trim();
            _localUrlAt = Time.unscaledTime;
            Failed.Remove(_localUrl);
        }

        public static void Get(string url, Action<Texture2D> done)
        {
            if (Loaded.TryGetValue(url, out Texture2D loaded) && loaded != null)
            {
                done(loaded);
                return;
            }
            if (Failed.TryGetValue(url, out float failedAt) && Time.unscaledTime - failedAt < RetryFailedAfter)
                return;

            if (Pending.TryGetValue(url, out List<Action<Texture2D>> waiting))
            {
                waiting.Add(done);
                return;
            }
            Pending[url] = new List<Action<Texture2D>> { done };

            if (TorviRexPlugin.Instance != null)
                TorviRexPlugin.Instance.StartCoroutine(Download(url));
        }

        private static System.Collections.IEnumerator Download(string url)
        {
            Texture2D result = null;
            using (UnityWebRequest uwr = UnityWebRequest.Get(url))
            {
                uwr.timeout = 20;
                yield return uwr.SendWebRequest();

                if (uwr.result == UnityWebRequest.Result.Success && uwr.downloadHandler != null)
                {
                    byte[] data = uwr.downloadHandler.data;
                    if (data != null && data.Length > 0 && data.Length <= MaxBytes)
                    {
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (tex.LoadImage(data))
                        {
                            tex.name = "TorviRex_CustomImage";
                            tex.wrapMode = TextureWrapMode.Clamp;
                            result = tex;
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(tex);
                        }
                    }
                }

                if (result == null)
                    ReportFailure(url,
                        uwr.result != UnityWebRequest.Result.Success
                            ? (uwr.responseCode == 403 ? "that site blocks downloads" :
                               uwr.responseCode == 404 ? "link not found" : uwr.error ?? "download failed")
                            : uwr.downloadHandler != null && uwr.downloadHandler.data != null && uwr.downloadHandler.data.Length > MaxBytes
                                ? "image is bigger than 8 MB"
                                : "that link is a web page, not an image");
            }

            Pending.TryGetValue(url, out List<Action<Texture2D>> waiting);
            Pending.Remove(url);

            if (result == null)
            {
                Failed[url] = Time.unscaledTime;
                yield break;
            }
            Loaded[url] = result;

            if (waiting == null)
                yield break;
            foreach (Action<Texture2D> cb in waiting)
            {
                try { cb(result); }
                catch (Exception ex) { TorviRexPlugin.LogOnce("imagecb", "Applying custom image failed: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Swaps the image on a surface of a ship for one downloaded from a URL, and puts it back
    /// when the URL is cleared.
    /// </summary>
    internal abstract class CustomImageBehaviour : MonoBehaviour
    {
        private const float CheckEvery = 1f;

        protected ZNetView NView;
        private readonly List<Original> _originals = new List<Original>();
        private string _shownUrl = "";
        private string _wantedUrl = "";
        private List<Renderer> _renderers;

        private class Original
        {
            public Material Material;
            public string Prop;
            public Texture Texture;
            public Vector2 Scale, Offset;
        }

        // Common shader property names for "the main texture" - real shaders name this slot differently.
        private static readonly string[] TextureProps = { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo", "_MainTexture", "_Diffuse" };

        protected abstract Renderer FindRenderer();

        /// <summary>
        /// Every surface that should carry the image. By default just the one
        /// <see cref="FindRenderer"/> returns.
        /// </summary>
        protected virtual List<Renderer> FindRenderers()
        {
            var found = new List<Renderer>();
            Renderer primary = FindRenderer();
            if (primary != null)
                found.Add(primary);
            return found;
        }

        protected virtual void OnImageApplied(Renderer r)
        {
        }

        protected virtual void OnImageRestored(Renderer r)
        {
        }

        /// <summary>
        /// Forces the image to be set again on the next check, even though the URL has not
        /// changed.
        /// </summary>
        protected void Reapply()
        {
            _wantedUrl = null;
        }

        protected virtual void Awake()
        {
            NView = GetComponent<ZNetView>();
            if (NView == null || !NView.IsValid())
                return;

            ShipData.RegisterRpc(NView);
            InvokeRepeating("CheckImage", UnityEngine.Random.Range(0.5f, 1.5f), CheckEvery);
        }

        private void CheckImage()
        {
            try
            {
                if (NView == null || !NView.IsValid()) return;

                string url = ShipData.Get(NView, ShipData.ImageUrlKey);

                // Checked every time, so changing the image source setting also drops a URL
                // that is already shown.
                if (!Allowed(url))
                    url = "";

                // A link that failed is asked for again: ImageCache decides when to refetch it.
                if (url == _wantedUrl && url == _shownUrl)
                    return;
                _wantedUrl = url;

                if (url.Length == 0)
                {
                    Restore();
                    return;
                }

                ImageCache.Get(url, tex =>
                {
                    if (this == null || _wantedUrl != url) return;   // gone, or moved on to another URL
                    Apply(tex, url);
                });
            }
            catch (Exception ex)
            {
                TorviRexPlugin.LogOnce("customimage", "Custom image check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Whether the URL on this ship should be shown here, according to
        /// <see cref="CustomImageSource"/>: with trusted players only, the URL must have been
        /// set by the local player or by a player on the trusted list.
        /// </summary>
        private bool Allowed(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            if (!TorviRexPlugin.ModEnabled.Value) return false;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return false;

            switch (TorviRexPlugin.ImagesFrom.Value)
            {
                case CustomImageSource.TrustedPlayersOnly:
                    string who = ShipData.Get(NView, ShipData.ImageByKey);
                    if (who.Length == 0) return false;
                    if (Player.m_localPlayer != null && who == Player.m_localPlayer.GetPlayerName()) return true;
                    foreach (string name in (TorviRexPlugin.TrustedPlayers.Value ?? "").Split(','))
                        if (name.Trim().Length > 0 && string.Equals(name.Trim(), who, StringComparison.OrdinalIgnoreCase))
                            return true;
                    return false;
                case CustomImageSource.Off:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The surfaces for the current ship.
        /// </summary>
        /// <remarks>
        /// Looks again whenever the cached list is empty or one of its renderers has been
        /// destroyed.
        /// </remarks>
        private List<Renderer> GetRenderers()
        {
            if (_renderers == null || _renderers.Count == 0 || _renderers.Exists(x => x == null))
                _renderers = FindRenderers();
            return _renderers;
        }

        private void Apply(Texture2D tex, string url)
        {
            if (tex == null)
                return;

            var renderers = GetRenderers();
            if (renderers.Count == 0)
            {
                TorviRexPlugin.LogOnce("noimagerenderer:" + Utils.GetPrefabName(gameObject), "No surface found to put a custom image on for " + Utils.GetPrefabName(gameObject) + ".");
                return;
            }

            // The originals are only recorded the first time, so a later image never
            // overwrites them.
            bool first = _originals.Count == 0;

            int applied = 0;
            foreach (Renderer r in renderers)
            {
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    foreach (string prop in TextureProps)
                    {
                        if (!m.HasProperty(prop)) continue;
                        if (first)
                        {
                            _originals.Add(new Original
                            {
                                Material = m,
                                Prop = prop,
                                Texture = m.GetTexture(prop),
                                Scale = m.GetTextureScale(prop),
                                Offset = m.GetTextureOffset(prop)
                            });
                        }
                        m.SetTexture(prop, tex);
                        applied++;
                    }
                }
            }
            if (applied == 0)
                TorviRexPlugin.LogOnce("noimageprop:" + Utils.GetPrefabName(gameObject), "The material on " + Utils.GetPrefabName(gameObject) + " has no texture slot this mod knows about.");

            _shownUrl = url;
            OnImageApplied(renderers[0]);
        }

        private void Restore()
        {
            if (_shownUrl.Length == 0)
                return;

            foreach (Original o in _originals)
            {
                if (o.Material == null) continue;
                o.Material.SetTexture(o.Prop, o.Texture);
                o.Material.SetTextureScale(o.Prop, o.Scale);
                o.Material.SetTextureOffset(o.Prop, o.Offset);
            }
            _shownUrl = "";
            var renderers = GetRenderers();
            if (renderers.Count > 0)
                OnImageRestored(renderers[0]);
        }

        /// <summary>
        /// Asks for the image URL with the game's own text prompt.
        /// </summary>
        protected void RequestImageUrl()
        {
            if (TextInput.instance == null) return;
            TextInput.instance.RequestText(new TextCallback(
                () => ShipData.Get(NView, ShipData.ImageUrlKey),
                text =>
                {
                    ImageCache.NoteLocallySet(text);
                    ShipData.Set(NView, GetComponent<Ship>(), ShipData.ImageUrlKey, text);
                    // Recorded so the trusted-players setting has someone to check against.
                    if (Player.m_localPlayer != null)
                        ShipData.Set(NView, GetComponent<Ship>(), ShipData.ImageByKey, Player.m_localPlayer.GetPlayerName());
                }),
                "Image URL (PNG/JPG, empty = default)",
                ShipData.UrlCharLimit);
        }
    }

    /// <summary>
    /// The game's own text-entry callback.
    /// </summary>
    internal class TextCallback : TextReceiver
    {
        private readonly Func<string> _get;
        private readonly Action<string> _set;

        public TextCallback(Func<string> get, Action<string> set)
        {
            _get = get;
            _set = set;
        }

        public string GetText()
        {
            return _get();
        }

        public void SetText(string text)
        {
            _set(text);
        }
    }
}
