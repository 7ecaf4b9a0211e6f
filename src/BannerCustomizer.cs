/*
 * Gives banner pieces a custom image and, while fitting is on, swaps the banner's mesh for a copy
 * whose UVs span the whole picture. OnImageApplied saves the material's original tiling once, then
 * either restores that tiling together with the original mesh, or pins the tiling to the full
 * image and installs the fitted mesh. OnImageRestored puts both back. Update watches the fit and
 * flip settings and calls Reapply when either changes. The custom mesh is rebuilt only when the
 * flip state differs from the one it was built with.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    // Adds a custom image to banner pieces: holding the modifier and using a
    // banner opens the image prompt. The image can be fitted and flipped.
    internal class BannerCustomizer : CustomImageBehaviour, Hoverable, Interactable
    {
        // Fit/flip alter the banner's UV layout, not just the texture, so this
        // builds a banner-specific mesh laid straight across the mesh's extent.
        private MeshFilter _meshFilter;
        /// <summary>
        /// The shared mesh found before any swap, kept so RestoreMesh can put it back.
        /// </summary>
        private Mesh _originalMesh;
        /// <summary>
        /// The mesh built by this component; it is owned here and destroyed on rebuild and in
        /// OnDestroy.
        /// </summary>
        private Mesh _customMesh;
        /// <summary>
        /// The flip state _customMesh was built with, compared against the setting to decide
        /// whether to rebuild.
        /// </summary>
        private bool _customFlipped;
        private Vector2 _origScale = Vector2.one;
        private Vector2 _origOffset = Vector2.zero;
        /// <summary>
        /// Becomes true once the original tiling has been read, so later applies don't capture the
        /// pinned tiling as the original.
        /// </summary>
        private bool _haveOrigST;

        // Last-seen settings: a change here has to trigger a redo.
        private bool _lastFix;
        private bool _lastFlip;
        /// <summary>
        /// Static, so the mesh-mode message is logged once for all banners.
        /// </summary>
        private static bool _loggedMode;

        private void Update()
        {
            bool fix = TorviRexPlugin.BannerFitImage.Value;
            bool flip = TorviRexPlugin.BannerFlipImage.Value;
            // Both fields start false, so the first Update with either setting on also triggers a
            // Reapply.
            if (fix != _lastFix || flip != _lastFlip)
            {
                _lastFix = fix;
                _lastFlip = flip;
                Reapply();
            }
        }

        protected override void OnImageApplied(Renderer r)
        {
            // Renderer.material gives this renderer its own material instance, so tiling changes
            // don't reach other banners that share the material.
            Material mat = r.material;
            if (!_haveOrigST)
            {
                _origScale = mat.GetTextureScale("_MainTex");
                _origOffset = mat.GetTextureOffset("_MainTex");
                _haveOrigST = true;
            }

            if (!TorviRexPlugin.BannerFitImage.Value)
            {
                RestoreMesh();
                mat.SetTextureScale("_MainTex", _origScale);
                mat.SetTextureOffset("_MainTex", _origOffset);
                return;
            }

            // Fitted: one copy of the mesh with UVs laid across the banner,
            // tiling pinned to the whole image.
            mat.SetTextureScale("_MainTex", Vector2.one);
            mat.SetTextureOffset("_MainTex", Vector2.zero);

            // Looked up lazily on the renderer passed in. A renderer without a MeshFilter keeps
            // the reset tiling and its mesh unchanged.
            if (_meshFilter == null) _meshFilter = r.GetComponent<MeshFilter>();
            if (_meshFilter == null) return;
            // Captured only while unset, because once the swap happens sharedMesh holds the fitted
            // copy, and reading it again would lose the real original.
            if (_originalMesh == null) _originalMesh = _meshFilter.sharedMesh;
            if (_originalMesh == null) return;

            bool flip = TorviRexPlugin.BannerFlipImage.Value;
            // The mesh is built on the first fit and rebuilt only when flip has changed, with the
            // old copy destroyed first. Toggling fit off and on reuses the existing mesh.
            if (_customMesh == null || _customFlipped != flip)
            {
                if (_customMesh != null) Destroy(_customMesh);
                _customMesh = BuildMesh(_originalMesh, flip);
                _customFlipped = flip;
            }
            if (_customMesh != null) _meshFilter.sharedMesh = _customMesh;
        }

        protected override void OnImageRestored(Renderer r)
        {
            RestoreMesh();
            // Tiling is restored only if it was captured, so a banner that never got an image
            // leaves its material untouched.
            if (_haveOrigST)
            {
                r.material.SetTextureScale("_MainTex", _origScale);
                r.material.SetTextureOffset("_MainTex", _origOffset);
            }
        }

        private void RestoreMesh()
        {
            if (_meshFilter != null && _originalMesh != null) _meshFilter.sharedMesh = _originalMesh;
        }

        private void OnDestroy()
        {
            if (_customMesh != null) Destroy(_customMesh);
        }

        /// <summary>
        /// The thinnest axis of the bounds is the normal. The vertical axis is v,
        /// unless the normal is vertical, then v is the longer of the other two;
        /// u is the remaining axis.
        /// </summary>
        private static void PickAxes(Bounds b, out int uAxis, out int vAxis, out int nAxis)
        {
            // For example, size (2, 3, 0.1) gives nAxis 2, vAxis 1 and uAxis 3-2-1 = 0. Size (2,
            // 0.1, 3) gives nAxis 1, then vAxis 2 because 2 < 3, and uAxis 0. The strict
            // comparisons keep the lower index on ties.
            Vector3 s = b.size;
            nAxis = 0;
            if (s[1] < s[nAxis]) nAxis = 1;
            if (s[2] < s[nAxis]) nAxis = 2;
            vAxis = nAxis == 1 ? (s[0] >= s[2] ? 0 : 2) : 1;
            // Axis indices 0, 1 and 2 sum to 3, so the remaining axis is 3 minus the other two.
            uAxis = 3 - nAxis - vAxis;
        }

        /// <summary>
        /// Gives the banner its own UV layout for the image: preferably the
        /// banner's own mesh with new UVs, so the 3D shape stays intact;
        /// otherwise a flat panel over its extent.
        /// </summary>
        private static Mesh BuildMesh(Mesh src, bool flip)
        {
            Bounds b = src.bounds;
            int uAxis, vAxis, nAxis;
            PickAxes(b, out uAxis, out vAxis, out nAxis);
            Vector3 min = b.min;
            Vector3 size = b.size;
            // Clamped so that a zero-size extent can't cause a division by zero.
            float uSpan = Mathf.Max(size[uAxis], 0.0001f);
            float vSpan = Mathf.Max(size[vAxis], 0.0001f);

            // Vertex positions can be read only from a mesh marked readable; otherwise the flat
            // panel is used.
            if (src.isReadable)
            {
                // Instantiate copies the mesh, so the original shared mesh, and every other banner
                // using it, keeps its UVs.
                Mesh m = UnityEngine.Object.Instantiate(src);
                m.name = src.name + "_TorviRexFit";
                Vector3[] verts = m.vertices;
                Vector2[] uv = new Vector2[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    // UVs come from each vertex's position across the bounds. With min x 0 and
                    // uSpan 2, a vertex at x 1.5 gets u 0.75, or 0.25 when flipped; v is never
                    // flipped.
                    float u = (verts[i][uAxis] - min[uAxis]) / uSpan;
                    float v = (verts[i][vAxis] - min[vAxis]) / vSpan;
                    uv[i] = new Vector2(flip ? 1f - u : u, v);
                }
                m.uv = uv;
                LogMode("remapped the banner's own mesh");
                return m;
            }

            LogMode("the banner mesh can't be read, using a flat panel");
            return BuildPanel(b, uAxis, vAxis, nAxis, flip);
        }

        /// <summary>
        /// A double-sided quad over the banner's bounds: 8 vertices (both winding
        /// orders), with normals and tangents recalculated.
        /// </summary>
        private static Mesh BuildPanel(Bounds b, int uAxis, int vAxis, int nAxis, bool flip)
        {
            Vector3 c = b.center;
            Vector3 au = Vector3.zero, av = Vector3.zero;
            // Half extents along u and v only, so the panel has no depth and sits at the bounds'
            // center along the normal axis.
            au[uAxis] = b.extents[uAxis];
            av[vAxis] = b.extents[vAxis];
            Vector3[] corner =
            {
                c - au - av,
                c + au - av,
                c + au + av,
                c - au + av
            };
            // The four corners appear twice because front and back need separate vertices. Shared
            // ones would have recalculated normals that average the two faces' opposite
            // directions.
            Vector3[] v = new Vector3[8];
            Vector2[] uv = new Vector2[8];
            for (int i = 0; i < 4; i++)
            {
                v[i] = corner[i];
                v[i + 4] = corner[i];
            }
            float uLo = flip ? 1f : 0f, uHi = flip ? 0f : 1f;
            uv[0] = new Vector2(uLo, 0f);
            uv[1] = new Vector2(uHi, 0f);
            uv[2] = new Vector2(uHi, 1f);
            uv[3] = new Vector2(uLo, 1f);
            // The back vertices take swapped u values, so the image reads the same way round when
            // seen from behind.
            uv[4] = new Vector2(uHi, 0f);
            uv[5] = new Vector2(uLo, 0f);
            uv[6] = new Vector2(uLo, 1f);
            uv[7] = new Vector2(uHi, 1f);
            Mesh m = new Mesh { name = "TorviRex_BannerPanel" };
            m.vertices = v;
            m.uv = uv;
            // The first two triangles wind one way over vertices 0 to 3 and the last two the
            // reverse way over 4 to 7, giving one visible face per side.
            m.triangles = new int[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 };
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        private static void LogMode(string what)
        {
            if (_loggedMode) return;
            _loggedMode = true;
            TorviRexPlugin.Log("Custom banner image: " + what + ".");
        }

        protected override Renderer FindRenderer()
        {
            Renderer first = null;
            foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                // A child named default wins at once. Otherwise the first MeshRenderer found is
                // used, or null when there is none.
                if (mr.name == "default") return mr;
                if (first == null) first = mr;
            }
            return first;
        }

        public string GetHoverText()
        {
            if (!TorviRexPlugin.ModEnabled.Value || TorviRexPlugin.ImagesFrom.Value == CustomImageSource.Off) return "";
            // Unlike ships, a banner shows no hover text at all unless the modifier is held and
            // the player has access.
            if (!ShipData.ModifierHeld() || !PrivateArea.CheckAccess(transform.position, 0f, false, false)) return "";
            string text = "[<color=yellow><b>" + ShipData.KeyLabel() + "$KEY_Use</b></color>] Set banner image";
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public string GetHoverName()
        {
            return "";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            if (!TorviRexPlugin.ModEnabled.Value) return false;
            if (!ShipData.ModifierHeld()) return false;
            if (TorviRexPlugin.ImagesFrom.Value == CustomImageSource.Off) return false;
            // Checked after the setting tests, so only the local player's own use reaches the
            // access check and the prompt.
            if (user == null || user != Player.m_localPlayer) return false;
            if (!PrivateArea.CheckAccess(transform.position)) return false;
            RequestImageUrl();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
