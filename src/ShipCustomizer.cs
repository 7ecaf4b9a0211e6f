/*
 * Attaches sail-image and ship-name behaviour to a ship. It picks which renderers count as the
 * sail, builds the hover prompts, and on a use with the modifier held it either opens a text
 * prompt for the name or starts the image prompt from CustomImageBehaviour. The name is read and
 * written through ShipData under TorviRex_ShipName. The sail URL goes under GORKO_Lives, with the
 * setter's player name under TorviRex_ImageBy. FindRenderer and FindRenderers override the
 * base-class hooks that choose where the image goes, and the first call for each prefab also logs
 * the renderer layout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PelveZa
{
    // Lets a ship carry a custom sail image and a name: holding the modifier
    // and using the ship opens the image prompt, or with the alternate key,
    // the name prompt. Both values are stored on the ship's ZNetView.
    internal class ShipCustomizer : CustomImageBehaviour, Hoverable, Interactable
    {
        private Ship _ship;
        /// <summary>
        /// Static and shared by every ship: it holds the prefab names already logged, so the layout
        /// dump happens once per prefab for the whole session, not once per ship instance.
        /// </summary>
        private static readonly HashSet<string> LoggedPrefabs = new HashSet<string>();

        protected override void Awake()
        {
            // Cached before base.Awake so the ship is known if the base setup reaches
            // FindRenderers, whose fallback reads m_sailObject from it. On an object without a
            // Ship it stays null, and only the name search applies.
            _ship = GetComponent<Ship>();
            base.Awake();
        }

        /// <summary>
        /// The first of the sail renderers, if any.
        /// </summary>
        protected override Renderer FindRenderer()
        {
            List<Renderer> all = FindRenderers();
            // An empty list gives null, so callers must cope with a ship where no sail was found.
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>Everything that gets the sail image: every mesh renderer whose name contains "sail".</summary>
        protected override List<Renderer> FindRenderers()
        {
            List<Renderer> sails = new List<Renderer>();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers count; particle, line or other renderers
                // are skipped even when their names contain "sail".
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // The match is a case-insensitive substring match, so names such as Sail,
                // sail_full or MainSail all qualify.
                if (r.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0) sails.Add(r);
            }

            List<Renderer> chosen = sails;

            // Fallback for sails whose renderer isn't named "sail": take the
            // renderers under the ship's m_sailObject, skinned (cloth) meshes first.
            if (chosen.Count == 0 && _ship != null && _ship.m_sailObject != null)
            {
                chosen = new List<Renderer>();
                foreach (Renderer r in _ship.m_sailObject.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is SkinnedMeshRenderer) chosen.Add(r);
                }
                if (chosen.Count == 0)
                {
                    foreach (Renderer r in _ship.m_sailObject.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r is MeshRenderer) chosen.Add(r);
                    }
                }
            }

            // Called every time, but LogShipLayoutOnce returns at once after the prefab's first
            // dump.
            LogShipLayoutOnce(chosen);
            return chosen;
        }

        /// <summary>
        /// Dumps the sail structure the first time a ship prefab is seen, so the
        /// sail image can be placed on other ships without guessing.
        /// </summary>
        private void LogShipLayoutOnce(List<Renderer> chosen)
        {
            string prefab = Utils.GetPrefabName(gameObject);
            // HashSet.Add returns false for a name already present, and that is what stops
            // repeated dumps.
            if (!LoggedPrefabs.Add(prefab)) return;
            // Any exception while inspecting materials is swallowed, so logging never keeps the
            // caller from getting its renderers.
            try
            {
                StringBuilder sb = new StringBuilder("Sail layout for " + prefab + ": using " + chosen.Count + " renderer(s).");
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                    // Every mesh renderer is listed, with the chosen ones marked [sail], followed
                    // by each material's name, its shader and which of the common texture property
                    // names it has.
                    sb.Append("\n  ").Append(chosen.Contains(r) ? "[sail] " : "       ")
                      .Append(r.name).Append(" (").Append(r.GetType().Name).Append(")");
                    Material[] mats = r.sharedMaterials;
                    foreach (Material m in mats)
                    {
                        if (m == null) continue;
                        sb.Append(" mat=").Append(m.name).Append(" shader=").Append(m.shader != null ? m.shader.name : "?");
                        string[] props = new string[] { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo", "_MainTexture", "_Diffuse" };
                        foreach (string p in props)
                        {
                            if (m.HasProperty(p)) sb.Append(" ").Append(p);
                        }
                    }
                }
                TorviRexPlugin.Log(sb.ToString());
            }
            catch { }
        }

        public string ShipName
        {
            get
            {
                // With names turned off, every caller sees an empty name. This hides hover names
                // and world tags without touching the stored value.
                if (!TorviRexPlugin.ShipNamesEnabled.Value) return "";
                return ShipData.Get(NView, ShipData.ShipNameKey);
            }
        }

        public string GetHoverText()
        {
            if (!TorviRexPlugin.ModEnabled.Value) return "";

            string name = ShipName;
            string text = name.Length > 0 ? "<b>" + name + "</b>" : "";
            // The action lines appear only while the modifier is held and build access at the
            // ship's position passes. This check passes explicit arguments, where Interact uses
            // the defaults.
            if (ShipData.ModifierHeld() && PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                string mod = ShipData.KeyLabel();
                if (TorviRexPlugin.ImagesFrom.Value != CustomImageSource.Off)
                    text += "\n[<color=yellow><b>" + mod + "$KEY_Use</b></color>] Set sail image";
                if (TorviRexPlugin.ShipNamesEnabled.Value)
                    text += "\n[<color=yellow><b>" + mod + "$KEY_AltPlace + $KEY_Use</b></color>] Name ship";
            }

            // Trimming removes the leading newline when there is no name. With no name and the
            // modifier held, the text starts with a newline before the image line, and the trim
            // drops it. Without a Localization instance, the raw text is returned with its $
            // tokens.
            return Localization.instance == null ? text.Trim('\n') : Localization.instance.Localize(text.Trim('\n'));
        }

        public string GetHoverName()
        {
            return ShipName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-repeat calls are ignored, so one press opens at most one prompt.
            if (hold) return false;
            if (!TorviRexPlugin.ModEnabled.Value) return false;
            if (!ShipData.ModifierHeld()) return false;
            // Only the local player can open the prompts, so another character's use never opens a
            // window here.
            if (user == null || user != Player.m_localPlayer) return false;
            if (!PrivateArea.CheckAccess(transform.position)) return false;

            if (alt)
            {
                if (!TorviRexPlugin.ShipNamesEnabled.Value || TextInput.instance == null) return false;
                // The getter lambda reads the stored name and the setter lambda writes the entered
                // text through ShipData. Input is capped at 40 characters.
                TextInput.instance.RequestText(new TextCallback(() => ShipData.Get(NView, ShipData.ShipNameKey), (string text) =>
                {
                    ShipData.Set(NView, _ship, ShipData.ShipNameKey, text);
                }), "Ship name", ShipData.NameCharLimit);
                return true;
            }

            // Setting an image is refused while the image source is Off, even with the modifier
            // held.
            if (TorviRexPlugin.ImagesFrom.Value == CustomImageSource.Off) return false;
            RequestImageUrl();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Sets the sail image URL on the ship and records the local player as
        /// the one who set it.
        /// </summary>
        public void SetSailUrl(string url)
        {
            // ImageCache is told first, then the URL is written under GORKO_Lives. The setter's
            // name is written only when a local player exists.
            ImageCache.NoteLocallySet(url);
            ShipData.Set(NView, _ship, ShipData.ImageUrlKey, url);
            if (Player.m_localPlayer != null)
                ShipData.Set(NView, _ship, ShipData.ImageByKey, Player.m_localPlayer.GetPlayerName());
        }
    }
}
