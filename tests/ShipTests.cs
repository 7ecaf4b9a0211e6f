/*
 * Drives the ship-sail, banner and ship-name features through a text prompt and a local image
 * server. ShipWorld builds ships whose sail and hull parts start with a shared canvas material
 * with non-default tiling, so tests can tell custom images from restored originals. Image links,
 * setters and names are kept in each object's networked data. Downloads finish in the background,
 * so assertions poll with Until, which sleeps and advances game time until the condition holds.
 */
using System;
using Object = UnityEngine.Object;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

namespace PelveZa.Tests
{
    public abstract class ShipWorld : World
    {
        protected readonly ImageServer Server = new ImageServer();
        protected TextInput Prompt;
        protected Texture2D Canvas;

        protected void Scene()
        {
            Load();
            MakePlayer();
            Prompt = new GameObject("TextInput").AddComponent<TextInput>();
            // Every material starts with this canvas texture, so restoring can be checked by
            // reference and by name.
            Canvas = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "canvas" };
        }

        protected Material SailMaterial()
        {
            // Both texture slots get scale 2 and offset 0.5, so tests can check that this original
            // tiling comes back after a custom image is removed.
            var m = new Material("_MainTex", "_BaseMap");
            foreach (string p in new[] { "_MainTex", "_BaseMap" })
            {
                m.SetTexture(p, Canvas);
                m.SetTextureScale(p, new Vector2(2f, 2f));
                m.SetTextureOffset(p, new Vector2(0.5f, 0f));
            }
            return m;
        }

        protected Ship MakeShip(Vector3 at)
        {
            // Two sail parts and a hull each get their own renderer, and only the sails should
            // take the image; the helm is a child rudder whose ShipControlls points back at the
            // ship.
            var go = new GameObject("VikingShip(Clone)");
            go.transform.position = at;
            foreach (string part in new[] { "sail_full", "sail_top", "hull" })
            {
                var child = new GameObject(part);
                child.transform.SetParent(go.transform, false);
                child.AddComponent<MeshRenderer>().sharedMaterials = new[] { SailMaterial() };
            }
            Ship ship = go.AddComponent<Ship>();
            var helm = new GameObject("rudder");
            helm.transform.SetParent(go.transform, false);
            helm.AddComponent<ShipControlls>().m_ship = ship;
            return ship;
        }

        protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        protected static Material[] Materials(Ship ship, string part) => ship.transform.Find(part).GetComponent<Renderer>().materials;
        protected static bool Shows(Ship ship, string part) => Materials(ship, part).All(m => m.GetTexture("_MainTex")?.name == "TorviRex_CustomImage" && m.GetTexture("_BaseMap")?.name == "TorviRex_CustomImage");

        /// <summary>
        /// Polls up to 400 times, each time sleeping 10 ms for background work and advancing 0.25
        /// s, which covers up to 100 s of game time; a last check runs after the loop.
        /// </summary>
        protected static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 400; i++)
            {
                if (done()) return true;
                Thread.Sleep(10);
                Engine.Frame(0.25f);
            }
            return done();
        }

        /// <summary>
        /// Advances in 0.25 s steps until the span is reached, so 5 s is 20 frames, with a short
        /// sleep each step so downloads can complete.
        /// </summary>
        protected static void Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.25f) { Thread.Sleep(5); Engine.Frame(0.25f); }
        }

        protected bool Use(Component target, bool alt = false, Player who = null)
            => target.GetComponent<Interactable>().Interact(who ?? Me, false, alt);

        public override void Dispose()
        {
            base.Dispose();
            Server.Dispose();
        }
    }

    public class ShipTests : ShipWorld
    {

        [Fact]
        public void SailImageIsSetThroughThePromptAndRestoredWhenCleared()
        {
            Scene();
            Ship ship = MakeShip(new Vector3(3, 0, 0));
            Assert.NotNull(ship.GetComponent<ShipCustomizer>());
            // Left Alt is held because the prompt only opens while the modifier is down.
            UnityEngine.Input.Press(KeyCode.LeftAlt);
            Assert.True(Use(ship));
            Assert.True(TextInput.IsVisible());
            Assert.Equal(("Image URL (PNG/JPG, empty = default)", 500), (Prompt.m_topic, Prompt.m_charLimit));

            Prompt.Answer(Server.Url("sail.png"));
            // Answering stores the link and the setter's name on the ship's data at once, before
            // the download completes.
            Assert.Equal((Server.Url("sail.png"), "Ragnar"), (Zdo(ship).GetString("GORKO_Lives"), Zdo(ship).GetString("TorviRex_ImageBy")));
            Assert.True(Until(() => Shows(ship, "sail_full") && Shows(ship, "sail_top")));
            // The hull keeps its canvas and the server saw one request, so both sails share a
            // single download.
            Assert.Equal("canvas", Materials(ship, "hull")[0].GetTexture("_MainTex").name);
            Assert.Equal(1, Server.Count("sail.png"));

            Use(ship);
            Prompt.Answer("");
            // An empty answer clears the link, and the sails get back the canvas texture together
            // with its scale of 2 and offset of 0.5.
            Assert.True(Until(() => Materials(ship, "sail_full")[0].GetTexture("_MainTex") == Canvas));
            Material m = Materials(ship, "sail_top")[0];
            Assert.Equal((Canvas, 2f, 0.5f), (m.GetTexture("_BaseMap"), m.GetTextureScale("_BaseMap").x, m.GetTextureOffset("_BaseMap").x));
        }

        [Fact]
        public void PromptNeedsTheModifierTheLocalPlayerAndAccess()
        {
            Scene();
            Ship ship = MakeShip(new Vector3(3, 0, 0));
            // Without the modifier the interaction is declined; with it, it is still refused for
            // another player and, once a ward made by player 2 exists, for the local player.
            Assert.False(Use(ship));
            UnityEngine.Input.Press(KeyCode.LeftAlt);
            Assert.False(Use(ship, who: MakePlayer(id: 2, name: "Bjorn")));
            var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.m_creator = 2;
            Assert.False(Use(ship));
            Assert.False(TextInput.IsVisible());
        }

        [Fact]
        public void FailedDownloadsTellTheSetterAndWaitAMinuteBeforeRetrying()
        {
            Scene();
            Ship ship = MakeShip(new Vector3(3, 0, 0));
            UnityEngine.Input.Press(KeyCode.LeftAlt);
            Use(ship);
            Prompt.Answer(Server.Url("missing.png"));
            // The failure reaches the player who set the link as a centred message, and the log
            // records it with the link.
            Assert.True(Until(() => Me.m_messages.Count > 0));
            Assert.Equal((MessageHud.MessageType.Center, "Couldn't load that image (link not found).\nUse a direct link to a .png or .jpg file."), Me.m_messages.Last());
            Assert.Contains("Couldn't load image from " + Server.Url("missing.png") + " (link not found)", Log.ToString());

            Use(ship);
            Prompt.Answer(Server.Url("page"));
            Assert.True(Until(() => Me.m_messages.Count > 1));
            Assert.Contains("(that link is a web page, not an image)", Me.m_messages.Last().text);

            Ship second = MakeShip(new Vector3(4, 0, 0));
            // A second ship given the same failed link through its data alone makes no new request
            // within 5 s.
            Zdo(second).Set("GORKO_Lives", Server.Url("page"));
            Wait(5f);
            Assert.Equal(1, Server.Count("page"));
            // Entering the link again through the prompt retries it at once.
            Use(second);
            Prompt.Answer(Server.Url("page"));
            Ship third = MakeShip(new Vector3(5, 0, 0));
            Zdo(third).Set("GORKO_Lives", Server.Url("page"));
            Assert.True(Until(() => Server.Count("page") == 2));

            // Ships that already tried the link ask again once the minute is over, and at once when it is entered again.
            Wait(61f);
            Assert.True(Until(() => Server.Count("page") == 3));
            Use(ship);
            Prompt.Answer(Server.Url("page"));
            Assert.True(Until(() => Server.Count("page") == 4));
        }

        [Fact]
        public void TrustedPlayersOnlyAndOffDecideWhoseImagesShow()
        {
            Scene();
            TorviRexPlugin.ImagesFrom.Value = CustomImageSource.TrustedPlayersOnly;
            // The list is separated by commas and spaces and differs in case from the setter's
            // name, yet still matches it; the local player's own images show as well.
            TorviRexPlugin.TrustedPlayers.Value = "Sigrid, bjorn";
            Ship mine = MakeShip(new Vector3(3, 0, 0)), trusted = MakeShip(new Vector3(4, 0, 0)), stranger = MakeShip(new Vector3(5, 0, 0));
            foreach (var (ship, by) in new[] { (mine, "Ragnar"), (trusted, "Bjorn"), (stranger, "Loki") })
            {
                Zdo(ship).Set("GORKO_Lives", Server.Url("sail.png"));
                Zdo(ship).Set("TorviRex_ImageBy", by);
            }
            Assert.True(Until(() => Shows(mine, "sail_full") && Shows(trusted, "sail_full")));
            // Two more seconds without the stranger's sail changing show that it is held back, not
            // just slower.
            Wait(2f);
            Assert.False(Shows(stranger, "sail_full"));

            TorviRexPlugin.ImagesFrom.Value = CustomImageSource.Off;
            // Off removes images already shown and also stops the prompt from opening.
            Assert.True(Until(() => !Shows(mine, "sail_full") && !Shows(trusted, "sail_full")));
            UnityEngine.Input.Press(KeyCode.LeftAlt);
            Assert.False(Use(mine));
        }

        [Fact]
        public void TakingTheHelmPutsTheFavouriteSailOn()
        {
            Scene();
            Ship ship = MakeShip(new Vector3(3, 0, 0));
            ShipControlls helm = ship.GetComponentInChildren<ShipControlls>(true);
            TorviRexPlugin.FavoriteSailUrl.Value = Server.Url("sail.png");
            // With the option off, taking the helm sets nothing and the link stays empty.
            TorviRexPlugin.ApplyFavoriteWhenSteering.Value = false;
            helm.Interact(Me, false, false);
            Assert.Equal("", Zdo(ship).GetString("GORKO_Lives"));

            TorviRexPlugin.ApplyFavoriteWhenSteering.Value = true;
            // A hold interaction and a steer by another player also leave the link empty; only the
            // local player's plain steer applies the favourite.
            helm.Interact(Me, true, false);
            helm.Interact(MakePlayer(id: 2, name: "Bjorn"), false, false);
            Assert.Equal("", Zdo(ship).GetString("GORKO_Lives"));
            helm.Interact(Me, false, false);
            Assert.Equal((Server.Url("sail.png"), "Ragnar"), (Zdo(ship).GetString("GORKO_Lives"), Zdo(ship).GetString("TorviRex_ImageBy")));
            // Once the favourite is on, steering again leaves the stored setter untouched.
            Zdo(ship).Set("TorviRex_ImageBy", "Sigrid");
            helm.Interact(Me, false, false);
            Assert.Equal("Sigrid", Zdo(ship).GetString("TorviRex_ImageBy"));
        }

        [Fact]
        public void ShipNameIsSetByPromptAndLeadsTheHoverTexts()
        {
            Scene();
            Ship ship = MakeShip(new Vector3(3, 0, 0));
            ShipControlls helm = ship.GetComponentInChildren<ShipControlls>(true);
            UnityEngine.Input.Press(KeyCode.LeftAlt);
            // Alt interaction with the modifier held opens the ship-name prompt, capped at 40
            // characters; reopening it pre-fills the current name.
            Assert.True(Use(ship, alt: true));
            Assert.Equal(("Ship name", 40), (Prompt.m_topic, Prompt.m_charLimit));
            Prompt.Answer("Wave");
            Assert.Equal("Wave", Zdo(ship).GetString("TorviRex_ShipName"));
            Assert.True(Use(ship, alt: true));
            Assert.Equal("Wave", Prompt.m_text);
            Prompt.Answer("Wave");

            // While the modifier is held the hover text is the bold name followed by both action
            // hints; without it only the name remains, and the helm's own text gets the name as a
            // first line.
            string hover = ship.GetComponent<Hoverable>().GetHoverText();
            Assert.StartsWith("<b>Wave</b>\n", hover);
            Assert.Contains("Set sail image", hover);
            Assert.Contains("Name ship", hover);
            UnityEngine.Input.Release(KeyCode.LeftAlt);
            Assert.Equal("<b>Wave</b>", ship.GetComponent<Hoverable>().GetHoverText());
            Assert.Equal("<b>Wave</b>\n[E] Steer", helm.GetHoverText());

            // With names off the helm shows its plain text again and the naming action is refused.
            TorviRexPlugin.ShipNamesEnabled.Value = false;
            Assert.Equal("[E] Steer", helm.GetHoverText());
            UnityEngine.Input.Press(KeyCode.LeftAlt);
            Assert.False(Use(ship, alt: true));
        }

        [Fact]
        public void NameTagsFloatAboveNamedShipsInRangeAndInFront()
        {
            Scene();
            new GameObject("Hud").AddComponent<Hud>();
            // The camera sits at the origin facing forward, so one named ship is near and in
            // front, one is in front but 30 units away, and one is 8 units behind.
            Camera cam = new GameObject("Main Camera").AddComponent<Camera>();
            Ship near = MakeShip(new Vector3(0, 0, 8)), far = MakeShip(new Vector3(0, 0, 30)), behind = MakeShip(new Vector3(0, 0, -8));
            Zdo(near).Set("TorviRex_ShipName", "Wave");
            Zdo(far).Set("TorviRex_ShipName", "Far");
            Zdo(behind).Set("TorviRex_ShipName", "Back");
            Engine.Frame(1.1f);

            var tags = Hud.instance.m_rootObject.GetComponentsInChildren<TextMeshProUGUI>(true).Where(t => t.name == "TorviRex_ShipName").ToList();
            // Only the near ship's tag may be active; the other tags may exist but must be hidden.
            TextMeshProUGUI tag = tags.Single(t => t.gameObject.activeSelf);
            Assert.Equal(("Wave", 26f), (tag.text, tag.fontSize));
            Assert.Equal(TorviRexPlugin.ShipNameTagColor.Value, tag.color);
            // The expected spot is 9 units above the near ship, projected to the screen and
            // converted into the Hud root's local space, where the tag's anchored position must
            // be.
            Vector3 screen = cam.WorldToScreenPoint(new Vector3(0, 9, 8));
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)Hud.instance.m_rootObject.transform, new Vector2(screen.x, screen.y), null, out Vector2 local);
            Assert.Equal((local.x, local.y), (tag.rectTransform.anchoredPosition.x, tag.rectTransform.anchoredPosition.y));

            TorviRexPlugin.ShowShipNameTags.Value = false;
            Engine.Frame();
            Assert.DoesNotContain(tags, t => t.gameObject.activeSelf);
        }
    }

    public class BannerTests : ShipWorld
    {
        private Piece _banner;
        private MeshFilter _filter;
        private Mesh _mesh;

        /// <summary>
        /// Builds a banner prefab with a pole and a cloth part named default; only the cloth has a
        /// mesh filter.
        /// </summary>
        private void Banner(bool readable = true)
        {
            Scene();
            var prefab = new GameObject("piece_banner01");
            prefab.AddComponent<ZNetView>();
            foreach (string part in new[] { "pole", "default" })
            {
                var child = new GameObject(part);
                child.transform.SetParent(prefab.transform, false);
                child.AddComponent<MeshRenderer>().sharedMaterials = new[] { SailMaterial() };
                if (part == "default") child.AddComponent<MeshFilter>();
            }
            // The plug-in is loaded again after the Piece with the banner comfort group is added,
            // so the prefab is already a banner when it loads; the tested banner is then
            // instantiated from that prefab.
            Object.Destroy(Plugin.gameObject);
            prefab.AddComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Banner;
            Load();
            _banner = Object.Instantiate(prefab, null, false).GetComponent<Piece>();
            Object.Destroy(prefab);
            _banner.transform.position = new Vector3(2, 0, 0);
            _filter = _banner.GetComponentInChildren<MeshFilter>(true);
            // A quad 2 wide and 3 tall, with x from -1 to 1 and y from 0 to 3, and readability
            // chosen by the caller.
            _mesh = new Mesh { name = "banner", isReadable = readable, vertices = new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 3, 0), new Vector3(-1, 3, 0) } };
            _filter.sharedMesh = _mesh;
        }

        private Material Cloth => _filter.GetComponent<Renderer>().materials[0];

        private void SetImage(string url)
        {
            UnityEngine.Input.Press(KeyCode.LeftAlt);
            Assert.True(Use(_banner));
            Prompt.Answer(url);
        }

        [Fact]
        public void BannerImageIsFittedToTheMeshFlippedAndRestored()
        {
            Banner();
            Assert.NotNull(_banner.GetComponent<BannerCustomizer>());
            SetImage(Server.Url("banner.png"));
            // Fitting swaps in a copy of the mesh named with a suffix, while the pole keeps its
            // canvas.
            Assert.True(Until(() => _filter.sharedMesh.name == "banner_TorviRexFit"));
            Assert.Equal("TorviRex_CustomImage", Cloth.GetTexture("_MainTex").name);
            Assert.Equal("canvas", _banner.transform.Find("pole").GetComponent<Renderer>().materials[0].GetTexture("_MainTex").name);
            // The uvs span the quad's bounds: (-1,0) maps to (0,0), (1,0) to (1,0), (1,3) to (1,1)
            // and (-1,3) to (0,1), and the tiling resets to scale 1 and offset 0.
            Assert.Equal("(0.00, 0.00) (1.00, 0.00) (1.00, 1.00) (0.00, 1.00)", string.Join(" ", _filter.sharedMesh.uv));
            Assert.Equal((1f, 0f), (Cloth.GetTextureScale("_MainTex").x, Cloth.GetTextureOffset("_MainTex").x));

            TorviRexPlugin.BannerFlipImage.Value = true;
            Assert.True(Until(() => _filter.sharedMesh.uv[0].x == 1f));
            Assert.Equal("(1.00, 0.00) (0.00, 0.00) (0.00, 1.00) (1.00, 1.00)", string.Join(" ", _filter.sharedMesh.uv));

            TorviRexPlugin.BannerFitImage.Value = false;
            // Turning fitting off brings back the original mesh object and the material's tiling
            // of 2 and 0.5.
            Assert.True(Until(() => _filter.sharedMesh == _mesh));
            Assert.Equal((2f, 0.5f), (Cloth.GetTextureScale("_MainTex").x, Cloth.GetTextureOffset("_MainTex").x));

            TorviRexPlugin.BannerFitImage.Value = true;
            Assert.True(Until(() => _filter.sharedMesh != _mesh));
            // Clearing the link with fitting on also restores the mesh, the canvas and the tiling.
            SetImage("");
            Assert.True(Until(() => _filter.sharedMesh == _mesh && Cloth.GetTexture("_MainTex") == Canvas));
            Assert.Equal((2f, 0.5f), (Cloth.GetTextureScale("_MainTex").x, Cloth.GetTextureOffset("_MainTex").x));
        }

        [Fact]
        public void AnUnreadableBannerMeshGetsAFlatPanel()
        {
            // An unreadable mesh gets a separate panel mesh with 8 vertices instead of a fitted
            // copy.
            Banner(readable: false);
            SetImage(Server.Url("banner.png"));
            Assert.True(Until(() => _filter.sharedMesh.name == "TorviRex_BannerPanel"));
            Assert.Equal(8, _filter.sharedMesh.vertices.Length);
        }
    }
}
