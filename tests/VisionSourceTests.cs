/*
 * Tests how the plugin chooses its vision sources, where each source's eye sits and which range it
 * uses. Each test builds a board through GameHost, loads the plugin, sets config entries and then
 * steps the engine, so the first update already sees those values. The resolved list is read from
 * the plugin's private `_activeSources` field by reflection. Creature names are recorded against
 * their ids so results compare as comma-joined names in list order. The last theory calls
 * FoVLogic.SelectActiveSources directly with hand-built candidates, without a board.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bounce;
using TSDynamicFoV.Config;
using TSDynamicFoV.Core;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TSDynamicFoV.Tests
{
    public class VisionSourceTests : PluginHost
    {
        /// <summary>
        /// Config section the source settings live in; Set binds keys under it, and binding a key
        /// that is already bound returns that same entry.
        /// </summary>
        const string Section = "Источники зрения";
        /// <summary>
        /// Maps each creature id string to the name the test gave it. Add fills it, and Names and
        /// the id assertions read it, so every creature a source can come from must be added
        /// through Add.
        /// </summary>
        readonly Dictionary<string, string> _names = new Dictionary<string, string>();

        /// <summary>
        /// Defaults are scale 1, a head hook 1.5 above the base, no owner, visible, and creature
        /// range -1, which the range theory below treats as no creature range.
        /// </summary>
        CreatureBoardAsset Add(string name, Vector3 position, PlayerGuid? owner = null, bool hidden = false, float scale = 1f,
            float? head = 1.5f, float range = -1f)
        {
            CreatureBoardAsset asset = GameHost.AddCreature(name, position, scale, head, owner, hidden, range);
            _names[asset.CreatureId.ToString()] = name;
            return asset;
        }

        /// <summary>
        /// Reflection on a private field: renaming `_activeSources` makes GetField return null and
        /// every test that reads sources fails with a null reference.
        /// </summary>
        static List<ResolvedVisionSource> Sources(Plugin plugin) =>
            (List<ResolvedVisionSource>)typeof(Plugin).GetField("_activeSources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);

        /// <summary>
        /// Join keeps list order, so callers check both which creatures were chosen and their
        /// order; an id not added through Add throws.
        /// </summary>
        string Names(Plugin plugin) => string.Join(",", Sources(plugin).Select(s => _names[s.Id]));

        /// <summary>
        /// Fails unless the plugin resolved exactly one source.
        /// </summary>
        static ResolvedVisionSource Only(Plugin plugin) => Assert.Single(Sources(plugin));

        /// <summary>
        /// Assigns after binding so the new value applies even when the entry already holds another
        /// value.
        /// </summary>
        static void Set<T>(Plugin plugin, string key, T value) => plugin.Config.Bind(Section, key, value).Value = value;

        /// <summary>
        /// Compares each axis to three decimals, which tolerates float error from the eye
        /// computation.
        /// </summary>
        static void AssertEye(Vector3 expected, ResolvedVisionSource s)
        {
            Assert.Equal(expected.x, s.EyeX, 3);
            Assert.Equal(expected.y, s.EyeY, 3);
            Assert.Equal(expected.z, s.EyeZ, 3);
        }

        /// <summary>
        /// An owned creature at (2,0,3) with its head hook 1.5 up gives an eye at (2,1.5,3). The
        /// unowned goblin is not used, and with untouched settings the range is 60 tiles.
        /// </summary>
        [Fact]
        public void PlayerSeesFromOwnedCreatureEye()
        {
            GameHost.LoadBoard();
            Add("Hero", new Vector3(2f, 0f, 3f), LocalPlayer.Id);
            Add("Goblin", new Vector3(8f, 0f, 3f));
            Plugin plugin = LoadPlugin();
            EngineHost.Step();

            ResolvedVisionSource hero = Only(plugin);
            Assert.Equal("Hero", _names[hero.Id]);
            AssertEye(new Vector3(2f, 1.5f, 3f), hero);
            Assert.Equal(60f, hero.EffectiveRangeTiles);
        }

        // A, B and hidden H belong to the local player when owns, else to another player; C to nobody.
        // A, C and H are in the active party.
        [Theory]
        [InlineData(VisionSourceMode.Auto, false, false, true, "B", "B,A")]
        [InlineData(VisionSourceMode.Auto, false, false, true, "C", "A,B")]
        [InlineData(VisionSourceMode.Auto, false, false, false, "C", "C")]
        [InlineData(VisionSourceMode.Auto, false, false, false, "H", "")]
        [InlineData(VisionSourceMode.Auto, true, false, false, "C", "")]
        [InlineData(VisionSourceMode.Auto, true, true, true, "C", "C")]
        [InlineData(VisionSourceMode.Auto, true, true, false, "H", "H")]
        [InlineData(VisionSourceMode.SelectedOnly, false, false, true, "C", "C")]
        [InlineData(VisionSourceMode.SelectedOnly, false, false, true, "H", "")]
        [InlineData(VisionSourceMode.SelectedOnly, true, false, false, "H", "H")]
        [InlineData(VisionSourceMode.OwnedCreatures, false, false, true, "B", "B,A")]
        [InlineData(VisionSourceMode.OwnedCreatures, false, true, false, "C", "")]
        [InlineData(VisionSourceMode.OwnedCreatures, true, true, true, "", "A,B,H")]
        [InlineData(VisionSourceMode.OwnedCreatures, true, true, false, "C", "C")]
        [InlineData(VisionSourceMode.OwnedCreatures, true, false, false, "C", "")]
        [InlineData(VisionSourceMode.ActiveParty, false, false, true, "C", "C,A")]
        [InlineData(VisionSourceMode.ActiveParty, true, false, false, "", "A,C,H")]
        public void ModeChoosesCreatures(VisionSourceMode mode, bool gm, bool preview, bool owns, string selected, string expected)
        {
            // Traces from the rows: in Auto a player owning A and B with B selected gets "B,A",
            // selected first and hidden H left out. If the player owns nothing, a selected C is
            // used, but a selected hidden H gives nothing. A GM gets nothing without preview, and
            // with preview gets the selected creature, hidden ones included. OwnedCreatures with a
            // GM and preview and nothing selected gives "A,B,H". ActiveParty with C selected gives
            // "C,A", because B is outside the party and H is hidden from the player.
            GameHost.LoadBoard();
            // A fresh guid stands for another player, so "owns" switches A, B and H between the
            // local player and someone else.
            PlayerGuid owner = owns ? LocalPlayer.Id : PlayerGuid.New();
            var all = new Dictionary<string, CreatureBoardAsset>
            {
                ["A"] = Add("A", new Vector3(0f, 0f, 0f), owner),
                ["B"] = Add("B", new Vector3(2f, 0f, 0f), owner),
                ["C"] = Add("C", new Vector3(4f, 0f, 0f)),
                ["H"] = Add("H", new Vector3(6f, 0f, 0f), owner, hidden: true),
            };
            foreach (string p in new[] { "A", "C", "H" }) GameHost.SetInParty(all[p], true);
            // An empty selected string means nothing is selected.
            GameHost.SelectCreature(selected == "" ? null : all[selected]);
            GameHost.SetGm(gm);
            // Settings are set after loading but before the first Step, so selection runs with
            // them.
            Plugin plugin = LoadPlugin();
            Set(plugin, "SourceMode", mode);
            Set(plugin, "GmPreviewSelected", preview);
            EngineHost.Step();

            Assert.Equal(expected, Names(plugin));
        }

        /// <summary>
        /// Fourteen owned creatures with N13 selected: N13 comes first, then N0 to N10 in order,
        /// twelve in all, so N11 and N12 are dropped.
        /// </summary>
        [Fact]
        public void AtMostTwelveSourcesWithSelectedFirst()
        {
            GameHost.LoadBoard();
            CreatureBoardAsset last = null;
            for (int i = 0; i < 14; i++) last = Add("N" + i, new Vector3(i, 0f, 0f), LocalPlayer.Id);
            GameHost.SelectCreature(last);
            Plugin plugin = LoadPlugin();
            EngineHost.Step();

            Assert.Equal("N13,N0,N1,N2,N3,N4,N5,N6,N7,N8,N9,N10", Names(plugin));
        }

        // The creature belongs to another player and is selected: a player (owning nothing) and a GM with
        // preview both see from it.
        [Theory]
        [InlineData(false, true, false, 8f, 20f, 60f, 8f, true)]
        [InlineData(false, true, false, 0f, 20f, 60f, 1f, true)]
        [InlineData(false, true, false, 100f, 20f, 30f, 30f, true)]
        [InlineData(false, true, false, -1f, 20f, 60f, 20f, false)]
        [InlineData(false, false, true, 8f, 20f, 60f, 20f, false)]
        [InlineData(false, false, false, 8f, 60f, 30f, 30f, false)]
        [InlineData(true, false, true, 8f, 20f, 60f, 8f, true)]
        [InlineData(true, true, false, 8f, 20f, 60f, 8f, true)]
        [InlineData(true, false, false, 8f, 20f, 60f, 20f, false)]
        public void VisionLimitUsesCreatureRange(bool gm, bool localLimited, bool ownerLimited, float creatureRange,
            float defaultRange, float captureRange, float expected, bool usingLimit)
        {
            // Traces: a non-GM with their own limit on sees a creature range of 8 as 8 and flags
            // the limit. A range of 0 gives 1, and a range of 100 is cut to the capture range of
            // 30. A range of -1 falls back to the default of 20 without the flag. A non-GM whose
            // owner alone is limited gets the default 20. With no limit, a default of 60 is cut to
            // a capture range of 30. For a GM, either the GM's own limit or the owner's limit
            // brings in the range of 8.
            GameHost.LoadBoard();
            PlayerGuid other = PlayerGuid.New();
            GameHost.SelectCreature(Add("Scout", Vector3.zero, other, range: creatureRange));
            GameHost.SetGm(gm);
            GameHost.SetVisionLimited(LocalPlayer.Id, localLimited);
            GameHost.SetVisionLimited(other, ownerLimited);
            Plugin plugin = LoadPlugin();
            Set(plugin, "DefaultVisionRangeTiles", defaultRange);
            Set(plugin, "CaptureRangeTiles", captureRange);
            EngineHost.Step();

            ResolvedVisionSource s = Only(plugin);
            Assert.Equal(expected, s.EffectiveRangeTiles);
            Assert.Equal(usingLimit, s.UsingVisionLimitRange);
        }

        [Fact]
        public void ControlsTabShowsVisionLimitNote()
        {
            GameHost.LoadBoard();
            Add("Hero", Vector3.zero, LocalPlayer.Id, range: 8f);
            GameHost.SetVisionLimited(LocalPlayer.Id, true);
            LoadPlugin();
            // End opens the settings window; the next step lays it out so that the Controls text
            // exists to be clicked.
            EngineHost.Step(1f / 60f, KeyCode.End);
            EngineHost.Step();
            Assert.True(EngineHost.ClickText("Controls"));
            EngineHost.Run(0.05f);
            // Matches by prefix, so the rest of the note's text can change without breaking the
            // check.
            bool NoteShown() => EngineHost.Drawn.Any(d => d.Text != null && d.Text.StartsWith("Toggle Vision Limit is active"));
            Assert.True(NoteShown());

            // Clearing the local player's limit must hide the note within 0.05 seconds of running.
            GameHost.SetVisionLimited(LocalPlayer.Id, false);
            EngineHost.Run(0.05f);
            Assert.False(NoteShown());
        }

        // head NaN: no head hook; side: the hook's sideways shift from the base.
        [Theory]
        [InlineData(1f, 1.5f, 0.5f, 1.5f, 0f)]
        [InlineData(2f, 1.5f, 0.2f, 1.5f, 0.2f)]
        [InlineData(3f, 2f, 1f, 2f, 0.7f)]
        [InlineData(1f, 0.05f, 0f, 0.2f, 0f)]
        [InlineData(2f, float.NaN, 0f, 2.5f, 0f)]
        [InlineData(0.1f, float.NaN, 0f, 0.3125f, 0f)]
        public void EyeSitsAtHeadHook(float scale, float head, float side, float height, float offset)
        {
            // Heights are measured from the base at y 1. A sideways shift of the hook is limited:
            // 0.5 at scale 1 is dropped, 0.2 at scale 2 is kept, and 1 at scale 3 becomes 0.7. A
            // head hook 0.05 up is raised to 0.2. With no hook the height comes from scale alone:
            // 2.5 at scale 2 and 0.3125 at scale 0.1.
            GameHost.LoadBoard();
            Vector3 basePos = new Vector3(4f, 1f, -2f);
            CreatureBoardAsset hero = Add("Hero", basePos, LocalPlayer.Id, scale: scale, head: float.IsNaN(head) ? null : head);
            // A null head argument leaves the creature without a hook, so the shift only applies
            // when there is one.
            if (hero.HookHead != null) hero.HookHead.position += new Vector3(side, 0f, 0f);
            Plugin plugin = LoadPlugin();
            EngineHost.Step();

            AssertEye(basePos + new Vector3(offset, height, 0f), Only(plugin));
        }

        [Fact]
        public void EyeHeightSettlesThenFollowsPostureChanges()
        {
            GameHost.LoadBoard();
            CreatureBoardAsset hero = Add("Hero", Vector3.zero, LocalPlayer.Id);
            Plugin plugin = LoadPlugin();
            EngineHost.Step();
            // Sets the hook's world height directly; the base is at the origin, so this is also
            // the height above the base.
            void Head(float y) => hero.HookHead.position = new Vector3(0f, y, 0f);
            float EyeY() => Only(plugin).EyeY;
            Assert.Equal(1.5f, EyeY(), 3);

            // A drop from 1.5 to 1 is still ignored after 0.3 seconds and has taken effect by 0.4
            // seconds.
            Head(1f);
            EngineHost.Run(0.3f);
            Assert.Equal(1.5f, EyeY(), 3);
            EngineHost.Run(0.1f);
            Assert.Equal(1f, EyeY(), 3);

            // A rise of only 0.1 is ignored even after 0.6 seconds, while the larger drop to 0.4
            // is taken.
            Head(1.1f);
            EngineHost.Run(0.6f);
            Assert.Equal(1f, EyeY(), 3);
            Head(0.4f);
            EngineHost.Run(0.6f);
            Assert.Equal(0.4f, EyeY(), 3);
        }

        [Fact]
        public void CachedRosterTracksMovesAndDestroyedCreatures()
        {
            GameHost.LoadBoard();
            CreatureBoardAsset a = Add("A", Vector3.zero, LocalPlayer.Id);
            CreatureBoardAsset b = Add("B", new Vector3(2f, 0f, 0f));
            CreatureBoardAsset c = Add("C", new Vector3(4f, 0f, 0f), LocalPlayer.Id);
            Plugin plugin = LoadPlugin();
            EngineHost.Step();
            Assert.Equal("A,C", Names(plugin));

            // A move is reflected on the very next step: the eye follows A to (5,1.5,5).
            GameHost.MoveCreature(a, new Vector3(5f, 0f, 5f));
            // The new owner of B does not show up on the next step; the roster picks it up within
            // 0.15 seconds.
            CreatureManager.AddOwner(b.CreatureId, LocalPlayer.Id);
            EngineHost.Step();
            Assert.Equal("A,C", Names(plugin));
            AssertEye(new Vector3(5f, 1.5f, 5f), Sources(plugin)[0]);

            EngineHost.Run(0.15f);
            Assert.Equal("A,B,C", Names(plugin));

            // A destroyed creature leaves the list on the next step without waiting for that
            // refresh.
            Object.Destroy(c.gameObject);
            EngineHost.Step();
            Assert.Equal("A,B", Names(plugin));
        }

        /// <summary>
        /// Builds a candidate whose id and name are equal, with its eye at (0, eyeY, 0) and only
        /// the seventh boolean set, which the OwnedCreatures selection accepts.
        /// </summary>
        static VisionCandidate Owned(string id, float eyeY = 1f) =>
            new VisionCandidate(id, id, 0f, eyeY, 0f, false, true, false, false, 0f, false);

        // Blank ids and non-finite eyes are skipped, ids repeat ignoring case, a limit above 12 gives 12.
        [Theory]
        [InlineData("a,,b", 12, "a,b")]
        [InlineData("a,nan,b", 12, "a,b")]
        [InlineData("a,A,b", 12, "a,b")]
        [InlineData("a,b,c", 0, "")]
        [InlineData("0,1,2,3,4,5,6,7,8,9,10,11,12,13", 20, "0,1,2,3,4,5,6,7,8,9,10,11")]
        public void SelectionSkipsUnusableCandidates(string ids, int max, string expected)
        {
            // The id "nan" gets a NaN eye height, so the row tests the non-finite case.
            var candidates = ids.Split(',').Select(id => id == "nan" ? Owned(id, float.NaN) : Owned(id)).ToList();
            // A stale entry is put in first; no row expects "stale", so the call must clear the
            // list before filling it.
            var output = new List<ResolvedVisionSource> { new ResolvedVisionSource("stale", "", 0f, 0f, 0f, 1f, false) };
            // Runs as a non-GM without preview, with a default range of 20 and a capture range of
            // 60.
            FoVLogic.SelectActiveSources(candidates, VisionSourceMode.OwnedCreatures, false, false, 20f, 60f, max, output);

            Assert.Equal(expected, string.Join(",", output.Select(s => s.Id)));
        }
    }
}
