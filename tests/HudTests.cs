/*
 * Covers three HUD-side features of TorviRexPlugin: a clock label under Hud's root object, the
 * boat camera zoom limit and a chat message sent on death. The clock tests set EnvMan's day
 * fraction, day and environment, advance frames, and read back the TorviRex_Clock text and layout.
 * The camera test compares each camera's starting limit with its value after frames. The death
 * tests count Chat.m_sent entries before and after OnDeath.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace PelveZa.Tests
{
    public class ClockTests : World
    {
        private EnvMan _env;

        private TMP_Text Scene()
        {
            Load();
            MakePlayer();
            new GameObject("Hud").AddComponent<Hud>();
            _env = new GameObject("EnvMan").AddComponent<EnvMan>();
            // 0.8725 × 24 = 20.94 hours, which is 20:56.4 and shows as 8:56 PM.
            _env.m_dayFraction = 0.8725f;
            _env.m_day = 12;
            _env.m_currentEnv = new EnvSetup { m_name = "LightRain" };
            return Text();
        }

        private static TMP_Text Text()
        {
            // 0.3 seconds is longer than the quarter-second refresh, so the label has been
            // rewritten before it is read.
            Engine.Frame(0.3f);
            return Hud.instance.m_rootObject.transform.Find("TorviRex_Clock")?.GetComponent<TMP_Text>();
        }

        [Fact]
        public void ClockShowsTimeAndWeatherInTheChosenFormat()
        {
            // The environment name LightRain is split into Light Rain.
            Assert.Equal("8:56 PM  |  Light Rain", Scene().text);
            TorviRexPlugin.ClockMinuteStep.Value = 5;
            // A 5-minute step rounds 56 down to 55.
            Assert.Equal("8:55 PM  |  Light Rain", Text().text);

            TorviRexPlugin.ClockMinuteStep.Value = 1;
            TorviRexPlugin.ClockFormat.Value = "Day {day} {time} ({conditions})";
            _env.m_currentEnv = new EnvSetup { m_name = "Snow", m_isFreezing = true, m_isWet = true };
            // Each condition flag adds its name to a comma-separated list.
            Assert.Equal("Day 12 8:56 PM (Freezing, Wet)", Text().text);
            _env.m_currentEnv = new EnvSetup { m_name = "Clear" };
            // With no conditions, the empty parentheses and the space before them are dropped.
            Assert.Equal("Day 12 8:56 PM", Text().text);
            TorviRexPlugin.ClockFormat.Value = "{weather}";
            _env.m_currentEnv = new EnvSetup { m_name = "Swamp_heavyFog" };
            // Only the part after the underscore is used, capitalised and split at the change of
            // case.
            Assert.Equal("Heavy Fog", Text().text);
        }

        [Fact]
        public void LayoutFollowsTheSettings()
        {
            Scene();
            TorviRexPlugin.ClockPosition.Value = ClockAnchor.BottomRight;
            TorviRexPlugin.ClockOffsetX.Value = -20f;
            TorviRexPlugin.ClockOffsetY.Value = 15f;
            TorviRexPlugin.ClockFontSize.Value = 30f;
            TorviRexPlugin.ClockColor.Value = new Color(0.2f, 0.4f, 0.6f, 1f);
            TMP_Text text = Text();
            var rect = (RectTransform)text.transform;
            // BottomRight puts both anchors and the pivot at (1, 0), so the offsets are measured
            // from the bottom-right corner.
            Assert.Equal((1f, 0f, 1f, 0f, 1f, 0f), (rect.anchorMin.x, rect.anchorMin.y, rect.anchorMax.x, rect.anchorMax.y, rect.pivot.x, rect.pivot.y));
            Assert.Equal((-20f, 15f), (rect.anchoredPosition.x, rect.anchoredPosition.y));
            Assert.Equal((TextAlignmentOptions.BottomRight, 30f, 0.4f), (text.alignment, text.fontSize, text.color.g));
        }

        [Fact]
        public void RefreshesEveryQuarterSecondAndHidesWhenOffOrNoWorld()
        {
            TMP_Text text = Scene();
            _env.m_dayFraction = 0.5f;
            // 0.1 s is less than the refresh interval, so the old time is still shown.
            Engine.Frame(0.1f);
            Assert.Equal("8:56 PM  |  Light Rain", text.text);
            // The total of 0.3 s since the last refresh passes the interval, and half a day shows
            // as 12:00 PM.
            Engine.Frame(0.2f);
            Assert.Equal("12:00 PM  |  Light Rain", text.text);

            TorviRexPlugin.ClockEnabled.Value = false;
            Assert.False(Text().gameObject.activeSelf);
            TorviRexPlugin.ClockEnabled.Value = true;
            Assert.True(Text().gameObject.activeSelf);
            TorviRexPlugin.ModEnabled.Value = false;
            Assert.False(Text().gameObject.activeSelf);
            TorviRexPlugin.ModEnabled.Value = true;
            // Without an EnvMan the label is hidden.
            Object.Destroy(_env.gameObject);
            Assert.False(Text().gameObject.activeSelf);
        }
    }

    public class BoatCameraTests : World
    {
        [Fact]
        public void BoatZoomIsTheCamerasOwnLimitTimesTheMultiplier()
        {
            GameCamera prefab = new GameObject("GameCamera").AddComponent<GameCamera>();
            prefab.m_maxDistanceBoat = 8f;
            GameCamera.instance = null;
            Load();
            GameCamera cam = new GameObject("GameCamera").AddComponent<GameCamera>();
            Engine.Frame();
            // Disabling the mod below restores 6, so 18 is this camera's own 6 × 3.
            Assert.Equal(18f, cam.m_maxDistanceBoat);
            TorviRexPlugin.BoatZoomMultiplier.Value = 5f;
            Engine.Frame();
            // 30 = 6 × 5, not 18 × 5: the multiplier is applied to the remembered starting limit,
            // so repeated frames do not compound it.
            Assert.Equal(30f, cam.m_maxDistanceBoat);
            TorviRexPlugin.ModEnabled.Value = false;
            Engine.Frame();
            Assert.Equal(6f, cam.m_maxDistanceBoat);

            TorviRexPlugin.ModEnabled.Value = true;
            GameCamera next = Object.Instantiate(prefab.gameObject, null, false).GetComponent<GameCamera>();
            Engine.Frame();
            // A camera instantiated from the prefab starts from the prefab's 8, which gives 8 × 5
            // = 40.
            Assert.Equal(40f, next.m_maxDistanceBoat);
        }
    }

    public class DeathMessageTests : World
    {
        private Chat _chat;

        private void Scene()
        {
            Load();
            MakePlayer();
            _chat = new GameObject("Chat").AddComponent<Chat>();
        }

        /// <summary>
        /// Advances four seconds before dying and returns the newest chat entry, or default when
        /// OnDeath sent nothing.
        /// </summary>
        private (Talker.Type, string) Die(Player who = null)
        {
            Engine.Frame(4f);
            int before = _chat.m_sent.Count;
            (who ?? Me).OnDeath();
            return _chat.m_sent.Count > before ? _chat.m_sent.Last() : default;
        }

        [Fact]
        public void DyingShoutsTheMessage()
        {
            Scene();
            Assert.Equal((Talker.Type.Shout, "I WAS AN IDIOT AND I DIED HAHAHAHAHAHA"), Die());
        }

        [Fact]
        public void MessagesNamePickAndChannel()
        {
            Scene();
            TorviRexPlugin.DeathMessages.Value = "Oops, {name} fell";
            // {name} is replaced with Me's player name.
            Assert.Equal((Talker.Type.Shout, "Oops, Ragnar fell"), Die());
            TorviRexPlugin.DeathMessages.Value = "Oops|Argh";
            TorviRexPlugin.DeathMessageChannel.Value = DeathChatChannel.Normal;
            // The message list is split on |, and 40 deaths give enough random picks for both
            // messages to show up.
            var seen = Enumerable.Range(0, 40).Select(_ => Die()).Distinct().ToList();
            Assert.Equal(new[] { (Talker.Type.Normal, "Argh"), (Talker.Type.Normal, "Oops") }, seen.OrderBy(s => s.Item2));
        }

        [Fact]
        public void NothingForARepeatAnotherPlayerOrWhenOff()
        {
            Scene();
            Die();
            // A second OnDeath without the four-second wait adds no message.
            Me.OnDeath();
            Assert.Single(_chat.m_sent);
            Player other = MakePlayer(id: 2, name: "Bjorn");
            Assert.Equal(default, Die(other));
            TorviRexPlugin.DeathMessageEnabled.Value = false;
            Assert.Equal(default, Die());
        }
    }
}
