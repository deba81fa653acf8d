/*
 * Carries PresetSession traffic over Photon room events that share one event code. Tick is polled
 * with the current time. While the board session is ready, it lazily creates a RoomChannel, which
 * queues incoming events, refreshes the actor and GM roster, hands both to the session and then
 * lets the session send through Photon. Leaving the room, an invalid board or any exception
 * disposes the channel and empties the session's room. An exception also causes a 3-second pause
 * before the next attempt.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TSDynamicFoV.TaleSpire;

namespace TSDynamicFoV.Net {
  internal sealed class PresetPhotonSync : IDisposable {
    private const byte EventCode = 178; private readonly PresetSession _session; private readonly ManualLogSource _log; private RoomChannel _channel; private float _retryAt;
    public PresetPhotonSync(PresetSession session, ManualLogSource log) { _session = session; _log = log; }

    public void Tick(float now) {
      if (now < _retryAt) return;
      try {
        bool ready = SingletonStateMBehaviour<PhotonConnectionManager, PhotonSimpleSingletonStateMBehaviour<PhotonConnectionManager>.State>.HasInstance
          && SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance
          && BoardSessionManager.InBoard && BoardSessionManager.HasBoardAndIsInNominalState;
        if (ready) TickReadyRoom(now); else if (_channel != null) Dispose();
      } catch (Exception exception) { _retryAt = now + 3f; _log.LogWarning("Preset sync will reconnect: " + exception.Message); Dispose(); }
    }

    /// <summary>
    /// Kept out of line so that a failure while the runtime prepares this Photon-dependent body
    /// surfaces at the call inside Tick's try block.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TickReadyRoom(float now) {
      if (!PhotonNetwork.inRoom || PhotonNetwork.player == null) { if (_channel != null) Dispose(); return; }
      if (!BoardSessionManager.CurrentBoardInfo.IsValid) { if (_channel != null) Dispose(); return; }
      if (_channel == null) _channel = new RoomChannel(_session, _log); _channel.Tick(now, (Guid)BoardSessionManager.CurrentBoardInfo.Id.Value, PhotonNetwork.player.ID);
    }

    /// <summary>
    /// The finally clears the session's room even when unsubscribing throws, so the session drops
    /// its role and any received snapshot.
    /// </summary>
    public void Dispose() { try { _channel?.Dispose(); } finally { _channel = null; _session.SetRoom(Guid.Empty, 0, false, null); } }

    private sealed class RoomChannel : IDisposable {
      private readonly PresetSession _session; private readonly ManualLogSource _log; private readonly Func<int, byte[], bool> _send; private readonly Queue<(int Sender, byte[] Bytes)> _inbox = new Queue<(int, byte[])>();
      private readonly HashSet<int> _gmActors = new HashSet<int>(); private readonly HashSet<int> _roomActors = new HashSet<int>(); private float _nextRosterCheck; private Guid _board; private int _localActor; private bool _localGm;
      private readonly int[] _singleTarget = new int[1];
      /// <summary>
      /// Events are not cached by the room, so a player who joins later gets presets by sending a
      /// request, not from stored events.
      /// </summary>
      private readonly RaiseEventOptions _broadcastOptions = new RaiseEventOptions { CachingOption = EventCaching.DoNotCache, Receivers = ReceiverGroup.Others };
      private readonly RaiseEventOptions _targetOptions = new RaiseEventOptions { CachingOption = EventCaching.DoNotCache };
      public RoomChannel(PresetSession session, ManualLogSource log) { _session = session; _log = log; _send = Send; _targetOptions.TargetActors = _singleTarget; PhotonNetwork.OnEventCall += OnEvent; }
      /// <summary>
      /// Runs from Photon's event callback and only filters and queues. The inbox is locked because
      /// Tick also uses it, and once 64 packets are waiting the oldest is dropped.
      /// </summary>
      private void OnEvent(byte code, object content, int sender) {
        if (code != EventCode || sender <= 0 || !(content is byte[] bytes) || bytes.Length > PresetPacket.MaxBytes) return;
        lock (_inbox) { if (_inbox.Count == 64) _inbox.Dequeue(); _inbox.Enqueue((sender, bytes)); }
      }

      public void Tick(float now, Guid board, int localActor) {
        bool localGm = TaleSpireVisionBridge.IsLocalUserGm(); int inboxCount; lock (_inbox) inboxCount = _inbox.Count;
        ClientGuid client = default; ClientMode mode = default;
        // The roster is rebuilt when packets are waiting, when the board, local actor or GM status
        // changes, or every 0.5 seconds, so that Receive judges senders against a current GM set.
        if (inboxCount > 0 || _board != board || _localActor != localActor || _localGm != localGm || now >= _nextRosterCheck) {
          _board = board; _localActor = localActor; _localGm = localGm; _nextRosterCheck = now + 0.5f; _gmActors.Clear(); _roomActors.Clear();
          if (localActor > 0) { _roomActors.Add(localActor); if (localGm) _gmActors.Add(localActor); }
          var ids = BoardSessionManager.PhotonIdToClientGuid; var modes = BoardSessionManager.ClientsModes; var players = PhotonNetwork.otherPlayers;
          // A remote player counts as GM only when its Photon ID maps to a client whose mode is
          // GameMaster. Inactive players and non-positive IDs are left out of both sets.
          if (players != null) for (int i = 0; i < players.Length; i++) { var player = players[i]; if (player == null || player.IsInactive || player.ID <= 0) continue; _roomActors.Add(player.ID); if (ids != null && ids.TryGetValue(player.ID, ref client) && modes != null && modes.TryGetValue(client, ref mode) && mode == ClientMode.GameMaster) _gmActors.Add(player.ID); }
          _session.SetRoom(board, localActor, localGm, _gmActors, _roomActors);
        }
        // Only the count read before the roster refresh is drained, so packets arriving meanwhile
        // wait for the next Tick and its fresh roster.
        if (inboxCount > 0) for (int i = 0; i < inboxCount; i++) { (int Sender, byte[] Bytes) packet; lock (_inbox) { if (_inbox.Count == 0) break; packet = _inbox.Dequeue(); } _session.Receive(packet.Sender, packet.Bytes); }
        _session.Tick(now, _send);
      }

      private bool Send(int actor, byte[] data) {
        RaiseEventOptions options;
        // An actor of 0 or below means broadcast to the others, which the session uses when
        // several GMs could answer. The one-element target array is reused for every send, and a
        // thrown send comes back as false.
        if (actor <= 0) options = _broadcastOptions; else { _singleTarget[0] = actor; options = _targetOptions; }
        try { return PhotonNetwork.RaiseEvent(EventCode, data, true, options); } catch (Exception exception) { _log.LogDebug("Preset delivery deferred: " + exception.Message); return false; }
      }

      public void Dispose() { PhotonNetwork.OnEventCall -= OnEvent; lock (_inbox) _inbox.Clear(); }
    }
  }
}
