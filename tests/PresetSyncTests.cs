/*
 * Tests how shadow presets are shared between the GM and players. PresetSession is driven with
 * hand-set times and a send delegate that records each packet and can report failure. PresetPacket
 * is checked through byte-level corruption, PresetPhotonSync through the simulated room and board,
 * and one test runs end to end through the plug-in. SetRoom takes the board id, the local actor,
 * the GM flag, the GM ids and all player ids. Tick(time, send) decides what to send and
 * Receive(sender, bytes) takes packets in. A packet is either a snapshot (revision, selected
 * index, three presets) or a request (revision 0, no body), and TryRead's bool says which kind the
 * caller expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TSDynamicFoV.Net;
using TSDynamicFoV.Presets;
using UnityEngine;
using Xunit;

namespace TSDynamicFoV.Tests
{
    public class PresetSyncTests : PluginHost
    {
        /// <summary>
        /// Event code the tests expect on every preset event sent or delivered through
        /// PhotonNetwork.
        /// </summary>
        const byte Code = 178;
        /// <summary>
        /// A random board id shared by all tests in this class; session-level tests use it without
        /// loading a board.
        /// </summary>
        static readonly Guid B = Guid.NewGuid();

        /// <summary>
        /// The id of the board GameHost loaded, for packets that must match the live board.
        /// </summary>
        static Guid Board => (Guid)BoardSessionManager.CurrentBoardInfo.Id.Value;

        /// <summary>
        /// Sets the GM flag, marks the room joined, and fills in the local actor, the other players
        /// and the client mode of each.
        /// </summary>
        static void EnterRoom(int local, bool gm, params (int Id, ClientMode Mode)[] others)
        {
            GameHost.SetGm(gm);
            PhotonNetwork.inRoom = true;
            PhotonNetwork.player = new PhotonPlayer(local);
            PhotonNetwork.otherPlayers = others.Select(o => new PhotonPlayer(o.Id)).ToArray();
            foreach (var o in others) GameHost.SetClient(o.Id, o.Mode);
        }

        /// <summary>
        /// Selected index 0 with a chosen darkness, so a test can tell which snapshot won from
        /// Active.Darkness (LowestGmIdWins uses sender × 10).
        /// </summary>
        static PresetLibrary Lib(int darkness) =>
            new PresetLibrary(0, new ShadowPreset("GM Dark", darkness, 10, 5), new ShadowPreset("B", 1, 2, 3), new ShadowPreset("C", 4, 5, 6));

        /// <summary>
        /// Asserts that the bytes parse as a snapshot for the given board and returns the library.
        /// </summary>
        static PresetLibrary Read(byte[] bytes, Guid board, out uint revision)
        {
            Assert.True(PresetPacket.TryRead(bytes, board, true, out revision, out PresetLibrary library));
            return library;
        }

        /// <summary>
        /// Send delegate that records the time from now(), the target actor and the bytes. It
        /// returns ok() when given, otherwise true, so a test can make sends fail. Target 0 is a
        /// broadcast in these tests.
        /// </summary>
        static Func<int, byte[], bool> Recorder(List<(float T, int To, byte[] Bytes)> sent, Func<float> now, Func<bool> ok = null) =>
            (to, bytes) => { sent.Add((now(), to, bytes)); return ok?.Invoke() ?? true; };

        /// <summary>
        /// Reads a private instance field from the object's own runtime type.
        /// </summary>
        static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        [Fact]
        public void GmPublishesAndPlayerFollowsThroughThePlugin()
        {
            LoadPlugin();
            GameHost.LoadBoard();
            var board = BoardSessionManager.CurrentBoardInfo;
            EnterRoom(1, true, (2, ClientMode.Player));
            // On the first step in the room, the GM broadcasts (no target actors) one snapshot
            // holding default selection 2.
            EngineHost.Step();
            var first = PhotonNetwork.SentEvents.Single();
            Assert.Equal(Code, first.Code);
            Assert.Null(first.Options.TargetActors);
            Assert.Equal(2, Read(first.Bytes, Board, out uint rev1).Selected);

            // End opens the settings window; after choosing Dungeon, a second snapshot goes out
            // with a higher revision.
            EngineHost.Step(1f / 60f, KeyCode.End);
            EngineHost.ClickText("Dungeon");
            EngineHost.Run(0.5f);
            Assert.Equal(2, PhotonNetwork.SentEvents.Count);
            byte[] gmBytes = PhotonNetwork.SentEvents[1].Bytes;
            Assert.Equal("Dungeon", Read(gmBytes, Board, out uint rev2).Active.Name);
            Assert.True(rev2 > rev1);

            // Resets the world by hand to act as a second machine. The config moves to a "player"
            // subfolder so the player does not load the GM's saved file.
            EngineHost.Reset();
            GameHost.Reset();
            PhotonNetwork.Reset();
            Paths.ConfigPath = Path.Combine(ConfigDir, "player");
            Plugin player = LoadPlugin();
            GameHost.LoadBoard();
            // The same board info, so the GM's packet matches the player's board id.
            BoardSessionManager.CurrentBoardInfo = board;
            EnterRoom(2, false, (1, ClientMode.GameMaster));
            GameHost.SelectCreature(GameHost.AddCreature("Hero", Vector3.zero, owner: LocalPlayer.Id));
            EngineHost.Step();
            // The player's first step sends one request, addressed only to GM actor 1, and it
            // parses as a request.
            var request = PhotonNetwork.SentEvents.Single();
            Assert.Equal(new[] { 1 }, request.Options.TargetActors);
            Assert.True(PresetPacket.TryRead(request.Bytes, Board, false, out _, out _));

            // The GM's bytes are delivered from actor 1. After 1 s the material's style shows
            // Dungeon's 85, 45 and 20 as fractions.
            PhotonNetwork.Deliver(Code, gmBytes, 1);
            EngineHost.Run(1f);
            var material = (Material)Field(Field(player, "_renderer"), "_material");
            Vector4 style = material.GetVector("_FoVShadowStyle");
            Assert.Equal(new[] { 85, 45, 20 }, new[] { style.x, style.y, style.z }.Select(v => Mathf.RoundToInt(v * 100f)));
            // The window says the GM controls the style and shows 85 as disabled. The only event
            // sent is still the request, so the follower never publishes.
            EngineHost.Step(1f / 60f, KeyCode.End);
            EngineHost.Step();
            Assert.Contains(EngineHost.Drawn, d => d.Text == "Visibility style is controlled by the GM.");
            Assert.Contains(EngineHost.Drawn, d => d.Text == "85" && !d.Enabled);
            Assert.Single(PhotonNetwork.SentEvents);
        }

        [Fact]
        public void PublisherRetriesFailedSendsAndAnswersRequests()
        {
            var session = new PresetSession(PresetLibrary.Defaults());
            // Actor 1 is the only GM, in a room with actor 2.
            session.SetRoom(B, 1, true, new[] { 1 }, new[] { 1, 2 });
            var sent = new List<(float T, int To, byte[] Bytes)>();
            float now = 0f;
            bool ok = false;
            var send = Recorder(sent, () => now, () => ok);
            // Sends fail until t > 0.15. The send at t=0 fails, 0.1 is too soon to retry, 0.16
            // retries and succeeds, and 1 sends nothing more. The successful send is a broadcast.
            foreach (float t in new[] { 0f, 0.1f, 0.16f, 1f })
            {
                now = t;
                ok = t > 0.15f;
                session.Tick(t, send);
            }
            Assert.Equal(new[] { 0f, 0.16f }, sent.Select(s => s.T));
            Assert.Equal(0, sent[1].To);
            Read(sent[1].Bytes, B, out uint rev);

            // An empty request from player 2 makes the next tick resend the same revision rather
            // than a new one.
            session.Receive(2, PresetPacket.Encode(B, 0, null));
            now = 2f;
            session.Tick(2f, send);
            Read(sent[2].Bytes, B, out uint again);
            Assert.Equal(rev, again);
            // Edit with the library the session already holds returns false, and the next tick
            // sends nothing.
            Assert.False(session.Edit(session.Local));
            session.Tick(3f, send);
            Assert.Equal(3, sent.Count);
        }

        [Fact]
        public void PlayerRequestsBackOffUpToSixUnanswered()
        {
            var session = new PresetSession(PresetLibrary.Defaults());
            session.SetRoom(B, 2, false, new[] { 1 }, new[] { 1, 2 });
            var sent = new List<(float T, int To, byte[] Bytes)>();
            float now = 0f;
            var send = Recorder(sent, () => now);
            // Ticks every 0.25 s up to 80 s, so every send time falls on the grid exactly.
            for (; now < 80f; now += 0.25f) session.Tick(now, send);
            // The gaps between requests are 2, 4, 8, 12 and 12 s; after six unanswered requests no
            // more are sent, though the session still counts as following.
            Assert.Equal(new[] { 0f, 2f, 6f, 14f, 26f, 38f }, sent.Select(s => s.T));
            Assert.All(sent, s => Assert.Equal(1, s.To));
            Assert.All(sent, s => Assert.True(PresetPacket.TryRead(s.Bytes, B, false, out _, out _)));
            Assert.True(session.Following);
            Assert.False(session.HasRemote);
        }

        [Fact]
        public void FollowerTakesOnlyNewerRevisionsAndRefusesEdits()
        {
            var local = PresetLibrary.Defaults();
            var session = new PresetSession(local);
            session.SetRoom(B, 2, false, new[] { 1 }, new[] { 1, 2 });
            var sent = new List<(float T, int To, byte[] Bytes)>();
            // A revision-5 snapshot from GM 1 is taken at once.
            session.Receive(1, PresetPacket.Encode(B, 5, Lib(70)));
            Assert.Equal(70, session.Current.Active.Darkness);
            // A follower refuses local edits and leaves its own Local library untouched.
            Assert.False(session.Edit(local.Select(0)));
            Assert.Same(local, session.Local);

            // An equal revision (5) and an older one (4) are dropped; only 6 replaces the current
            // library.
            session.Receive(1, PresetPacket.Encode(B, 5, Lib(71)));
            session.Receive(1, PresetPacket.Encode(B, 4, Lib(72)));
            Assert.Equal(70, session.Current.Active.Darkness);
            session.Receive(1, PresetPacket.Encode(B, 6, Lib(73)));
            Assert.Equal(73, session.Current.Active.Darkness);
            // Once a snapshot has arrived, a follower sends no further requests even 100 s later.
            session.Tick(100f, Recorder(sent, () => 100f));
            Assert.Empty(sent);
        }

        [Fact]
        public void GmAsksLowerGmFirstThenFollowsIt()
        {
            var session = new PresetSession(PresetLibrary.Defaults());
            // Actor 3 is a GM, but GM 1 has a lower id.
            session.SetRoom(B, 3, true, new[] { 1, 3 }, new[] { 1, 2, 3 });
            var sent = new List<(float T, int To, byte[] Bytes)>();
            float now = 0f;
            var send = Recorder(sent, () => now);
            foreach (float t in new[] { 0f, 0.2f, 0.4f }) session.Tick(now = t, send);
            // It asks GM 1 at t=0, sends nothing at 0.2 and broadcasts its own snapshot at 0.4.
            Assert.Equal(new[] { (0f, 1), (0.4f, 0) }, sent.Select(s => (s.T, s.To)));
            Assert.True(PresetPacket.TryRead(sent[0].Bytes, B, false, out _, out _));
            Read(sent[1].Bytes, B, out _);

            // When GM 1's snapshot arrives, actor 3 stops publishing and follows it; by t=10 it
            // has sent nothing more.
            session.Receive(1, PresetPacket.Encode(B, 1, Lib(70)));
            Assert.False(session.IsPublisher);
            Assert.True(session.Following);
            Assert.Equal(70, session.Current.Active.Darkness);
            session.Tick(now = 10f, send);
            Assert.Equal(2, sent.Count);
        }

        /// <summary>
        /// The player list is the GMs, the local actor and 4, a non-GM. Row 1: local GM 3 is lower
        /// than 5, so it keeps its own library and publishes. Row 2: GM 5's snapshot has the higher
        /// revision (2) yet GM 1's stays, so the lowest id decides between GMs, not the revision.
        /// Row 3: GM 1 replaces 5 whatever the order. Row 4: sender 4 is not a GM and is ignored.
        /// </summary>
        [Theory]
        [InlineData(3, true, new[] { 3, 5 }, new[] { 5 }, 0)]
        [InlineData(2, false, new[] { 1, 5 }, new[] { 1, 5 }, 1)]
        [InlineData(2, false, new[] { 1, 5 }, new[] { 5, 1 }, 1)]
        [InlineData(2, false, new[] { 1 }, new[] { 4 }, 0)]
        public void LowestGmIdWins(int local, bool localGm, int[] gms, int[] senders, int winner)
        {
            var own = PresetLibrary.Defaults();
            var session = new PresetSession(own);
            session.SetRoom(B, local, localGm, gms, gms.Append(local).Append(4).ToArray());
            uint revision = 1;
            foreach (int sender in senders) session.Receive(sender, PresetPacket.Encode(B, revision++, Lib(sender * 10)));
            if (winner == 0) Assert.Same(own, session.Current);
            else Assert.Equal(winner * 10, session.Current.Active.Darkness);
            Assert.Equal(localGm && winner == 0, session.IsPublisher);
        }

        /// <summary>
        /// Harmony finalizer: returning this exception makes the patched getter throw it, so every
        /// read of otherPlayers fails with "room lost".
        /// </summary>
        static Exception Fail() => new InvalidOperationException("room lost");

        [Theory]
        [InlineData("leave room")]
        [InlineData("leave board")]
        [InlineData("new board")]
        [InlineData("exception")]
        public void DroppedChannelReturnsToLocalPresets(string cause)
        {
            GameHost.LoadBoard();
            EnterRoom(2, false, (1, ClientMode.GameMaster));
            var own = PresetLibrary.Defaults();
            var session = new PresetSession(own);
            var sync = new PresetPhotonSync(session, new ManualLogSource("test"));
            // The first tick sends a request; the delivered snapshot is taken on the next tick.
            sync.Tick(0f);
            PhotonNetwork.Deliver(Code, PresetPacket.Encode(Board, 1, Lib(70)), 1);
            sync.Tick(0.1f);
            Assert.Equal(70, session.Current.Active.Darkness);
            // Cleared so the count below shows only what the dropped channel sends.
            PhotonNetwork.SentEvents.Clear();

            var harmony = new Harmony("preset-sync-test");
            if (cause == "leave room") PhotonNetwork.inRoom = false;
            if (cause == "leave board") GameHost.LeaveBoard();
            if (cause == "new board") GameHost.LoadBoard();
            if (cause == "exception")
                harmony.Patch(AccessTools.PropertyGetter(typeof(PhotonNetwork), nameof(PhotonNetwork.otherPlayers)),
                    finalizer: new HarmonyMethod(typeof(PresetSyncTests), nameof(Fail)));
            // Unpatched in finally, so later ticks and tests see a working otherPlayers.
            try { sync.Tick(1f); }
            finally { harmony.UnpatchAll("preset-sync-test"); }
            // Each cause drops the GM's library and returns to the local one.
            Assert.Same(own, session.Current);
            Assert.False(session.HasRemote);
            // Only a new board sends anything at once: a fresh request for that board.
            Assert.Equal(cause == "new board" ? 1 : 0, PhotonNetwork.SentEvents.Count);
            if (cause == "exception")
            {
                // After the exception nothing is sent at 3.9 s and the reconnect is logged; by 4.1
                // s a new request has gone out.
                sync.Tick(3.9f);
                Assert.Empty(PhotonNetwork.SentEvents);
                Assert.Contains(ManualLogSource.Lines, l => l.Contains("Preset sync will reconnect: room lost"));
                sync.Tick(4.1f);
            }
            if (cause == "new board" || cause == "exception")
                Assert.True(PresetPacket.TryRead(PhotonNetwork.SentEvents.Single().Bytes, Board, false, out _, out _));
        }

        /// <summary>
        /// The raw size is a 27-byte header, 1 selected byte, and per preset 1 length byte and 3
        /// value bytes, plus the names. With 'a' names, 82 name bytes (122 in all) stay raw while
        /// 83 (123) are deflated. Row 3 uses distinct characters that do not shrink, so it stays
        /// raw at 123 bytes.
        /// </summary>
        [Theory]
        [InlineData(28, 28, 26, "a", false)]
        [InlineData(28, 28, 27, "a", true)]
        [InlineData(28, 28, 27, "", false)]
        public void LongBodiesGoDeflatedWhenShorter(int l1, int l2, int l3, string fill, bool deflated)
        {
            // Substrings at 0, 28 and 56 share no characters, so the body gives deflate no repeats
            // to shrink.
            const string distinct = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&()*+-./:;<=>?@[]^_{|}~";
            string Name(int start, int length) => fill == "" ? distinct.Substring(start, length) : new string(fill[0], length);
            var library = new PresetLibrary(1, new ShadowPreset(Name(0, l1), 1, 2, 3), new ShadowPreset(Name(28, l2), 4, 5, 6), new ShadowPreset(Name(56, l3), 7, 8, 9));
            byte[] packet = PresetPacket.Encode(B, 9, library);
            int raw = 27 + 1 + 3 * 4 + l1 + l2 + l3;
            // Byte 6 is the flags byte; 1 marks a deflated body.
            Assert.Equal(deflated ? 1 : 0, packet[6]);
            Assert.True(deflated ? packet.Length < raw : packet.Length == raw);
            var back = Read(packet, B, out uint revision);
            Assert.Equal(9u, revision);
            Assert.Equal(1, back.Selected);
            for (int i = 0; i < 3; i++)
                Assert.Equal((library[i].Name, library[i].Darkness, library[i].Desaturation, library[i].CoolTint), (back[i].Name, back[i].Darkness, back[i].Desaturation, back[i].CoolTint));
        }

        /// <summary>
        /// Layout used below: byte 0 magic, byte 4 version, byte 6 flags, byte 27 selected index,
        /// byte 28 the first name's length, byte 29 its first character.
        /// </summary>
        [Theory]
        [InlineData("none", true)]
        [InlineData("truncated", false)]
        [InlineData("trailing byte", false)]
        [InlineData("oversized", false)]
        [InlineData("magic", false)]
        [InlineData("version", false)]
        [InlineData("flags", false)]
        [InlineData("other board", false)]
        [InlineData("read as request", false)]
        [InlineData("request as snapshot", false)]
        [InlineData("zero revision", false)]
        [InlineData("selected 3", false)]
        [InlineData("empty name", false)]
        [InlineData("bad utf8", false)]
        [InlineData("request with body", false)]
        [InlineData("request with revision", false)]
        public void BadPacketsAreRefused(string fault, bool accepted)
        {
            byte[] p = PresetPacket.Encode(B, 3, Lib(70));
            Guid board = B;
            bool snapshot = true;
            switch (fault)
            {
                case "truncated": p = p[..^1]; break;
                case "trailing byte": p = p.Append((byte)0).ToArray(); break;
                // Each name is 28 '€', which are 3 UTF-8 bytes each, so each length byte is 84.
                // The body is stored with NoCompression behind the valid 27-byte header and the
                // deflate flag, so it inflates cleanly and the test checks that its size alone
                // gets it refused.
                case "oversized":
                    var body = new MemoryStream();
                    body.WriteByte(0);
                    for (int i = 0; i < 3; i++) { body.WriteByte(84); body.Write(Encoding.UTF8.GetBytes(new string('€', 28))); body.Write(new byte[] { 1, 2, 3 }); }
                    var stored = new MemoryStream();
                    using (var d = new DeflateStream(stored, CompressionLevel.NoCompression, true)) d.Write(body.ToArray());
                    p = p.Take(27).Concat(stored.ToArray()).ToArray();
                    p[6] = 1;
                    break;
                case "magic": p[0] ^= 1; break;
                case "version": p[4] = 2; break;
                case "flags": p[6] = 2; break;
                case "other board": board = Guid.NewGuid(); break;
                case "read as request": snapshot = false; break;
                case "request as snapshot": p = PresetPacket.Encode(B, 0, null); break;
                case "zero revision": p = PresetPacket.Encode(B, 0, Lib(70)); break;
                // Valid indices are 0 to 2.
                case "selected 3": p[27] = 3; break;
                case "empty name": p[28] = 0; break;
                // 0xFF never occurs in valid UTF-8.
                case "bad utf8": p[29] = 0xFF; break;
                // A request must end after its header, and its revision must be 0.
                case "request with body": p = PresetPacket.Encode(B, 0, null).Append((byte)0).ToArray(); snapshot = false; break;
                case "request with revision": p = PresetPacket.Encode(B, 1, null); snapshot = false; break;
            }
            Assert.Equal(accepted, PresetPacket.TryRead(p, board, snapshot, out _, out PresetLibrary library));
            // On refusal the library out-value is null.
            Assert.Equal(accepted, library != null);
        }
    }
}
