/*
 * Decides, per board, whether this client publishes its own shadow preset library or follows one
 * received from a GM, and when to send requests or snapshots. The sync layer feeds it the roster
 * through SetRoom and packets through Receive, and calls Tick with a send delegate. Receive and
 * Tick do nothing until SetRoom has supplied a board and a positive local actor. Among GMs the
 * lowest actor ID wins.
 */
using System;
using System.Collections.Generic;
using TSDynamicFoV.Presets;

namespace TSDynamicFoV.Net {
  // Publication lifecycle: Follower -> Request with bounded backoff -> existing remote or self-promotion ->
  // Publisher -> snapshot until a lower-ID GM's snapshot arrives. Local edits bump the revision;
  // delivery retries at 150ms until a send succeeds.
  internal sealed class PresetSession {
    /// <summary>
    /// The revision starts at 1 because PresetPacket rejects snapshots with revision 0, which marks
    /// a request.
    /// </summary>
    private readonly HashSet<int> _gmActors = new HashSet<int>(), _roomActors = new HashSet<int>(); private uint _revision = 1, _receivedRevision;
    private float _nextSend; private float _requestInterval = 2f, _nextProbeLowerGm; private int _unansweredRequests, _lowerGmProbes; private const int MaxUnansweredRequests = 6;
    private Guid _board; private int _localActor, _confirmedRemotePublisher; private bool _localGm, _publish, _deferInitialPublish; private PresetLibrary _remote;
    public PresetSession(PresetLibrary local) { Local = local; }
    public PresetLibrary Local { get; private set; }
    public PresetLibrary Current => _remote ?? Local;
    public bool IsPublisher => _board != Guid.Empty && _localActor > 0 && _localGm && _confirmedRemotePublisher == 0;
    /// <summary>
    /// A GM follows only once a remote publisher is confirmed. A player follows whenever any GM is
    /// in the roster, even before a snapshot arrives.
    /// </summary>
    public bool Following => _board != Guid.Empty && _localActor > 0 && (_localGm ? _confirmedRemotePublisher != 0 : _gmActors.Count > 0 || _confirmedRemotePublisher != 0);
    public bool HasRemote => _remote != null;

    /// <summary>
    /// With local actor 3 and authority 5, the GM set is {5}, the room is {3, 5} and the local side
    /// is not GM. Authority 0 gives no GM and a room of {3}.
    /// </summary>
    public void SetRoom(Guid board, int localActor, int authority) {
      if (board == Guid.Empty || localActor <= 0) { SetRoom(Guid.Empty, 0, false, null); return; }
      bool localAuthority = authority > 0 && authority == localActor;
      int[] gm = authority > 0 ? new[] { authority } : Array.Empty<int>();
      int[] room = authority > 0 && authority != localActor ? new[] { localActor, authority } : new[] { localActor };
      SetRoom(board, localActor, localAuthority, gm, room);
    }

    public void SetRoom(Guid board, int localActor, bool localGm, IReadOnlyCollection<int> gmActors, IReadOnlyCollection<int> roomActors = null) {
      bool changed = _board != board || _localActor != localActor || board == Guid.Empty || localActor <= 0;
      bool wasPublisher = IsPublisher, wasFollowing = Following;
      int wasPublisherActor = _confirmedRemotePublisher;
      bool gmRosterChanged = !SamePositiveSet(_gmActors, gmActors);
      _gmActors.Clear();
      if (board != Guid.Empty && localActor > 0 && gmActors != null) foreach (int actor in gmActors) if (actor > 0) _gmActors.Add(actor);
      _roomActors.Clear(); if (board != Guid.Empty && localActor > 0) { _roomActors.Add(localActor); if (roomActors != null) foreach (int actor in roomActors) if (actor > 0) _roomActors.Add(actor); foreach (int actor in _gmActors) _roomActors.Add(actor); }
      // A player keeps a snapshot it already received when the roster shows no GM but that
      // publisher's actor is still in the room.
      bool keepSnapshotWithoutGm = !changed && !localGm && _confirmedRemotePublisher > 0 && _gmActors.Count == 0 && _roomActors.Contains(_confirmedRemotePublisher) && _remote != null;
      // The confirmed publisher is dropped on a board or actor change, when it leaves the GM set,
      // or when the local side is a GM with a lower ID.
      if (changed || _confirmedRemotePublisher != 0 && !keepSnapshotWithoutGm && (!_gmActors.Contains(_confirmedRemotePublisher) || localGm && localActor < _confirmedRemotePublisher)) _confirmedRemotePublisher = 0;
      _board = changed && (board == Guid.Empty || localActor <= 0) ? Guid.Empty : board; _localActor = _board == Guid.Empty ? 0 : localActor; _localGm = _board != Guid.Empty && localGm;
      if (gmRosterChanged) { if (!IsPublisher && _remote == null) _nextSend = 0; _unansweredRequests = 0; _requestInterval = 2f; _lowerGmProbes = 0; _nextProbeLowerGm = 0; }
      if (!changed && wasPublisher == IsPublisher && wasPublisherActor == _confirmedRemotePublisher && wasFollowing == Following) return;
      // On becoming publisher, the received library is discarded. On the same board the revision
      // is bumped so followers take the next snapshot as newer. When a lower-ID GM exists, the
      // first snapshot is held back 0.35 seconds so the probe to that GM goes out first.
      if (IsPublisher) { _remote = null; _receivedRevision = 0; if (!changed) _revision++; _publish = true; _deferInitialPublish = HasLowerIdRemoteGm(out _); _nextSend = 0; _lowerGmProbes = 0; _nextProbeLowerGm = 0; }
      else if (!keepSnapshotWithoutGm) { _remote = null; _receivedRevision = 0; _publish = false; _deferInitialPublish = false; _nextSend = 0; _requestInterval = 2f; _unansweredRequests = 0; }
    }

    private static bool SamePositiveSet(HashSet<int> current, IReadOnlyCollection<int> incoming) {
      if (incoming == null) return current.Count == 0; int count = 0;
      foreach (int actor in incoming) if (actor > 0) { if (!current.Contains(actor)) return false; count++; }
      return count == current.Count;
    }

    /// <summary>
    /// Edits are refused while a remote library is shown or when the same instance is passed again.
    /// Each accepted edit bumps the revision, and only a publisher then sends it.
    /// </summary>
    public bool Edit(PresetLibrary local) { if (HasRemote || local == null || ReferenceEquals(Local, local)) return false; Local = local; _revision++; _publish = IsPublisher; return true; }

    public void Receive(int sender, byte[] bytes) {
      if (_board == Guid.Empty || sender <= 0 || sender == _localActor) return;
      // Any room member may send a request, and the only effect is that a publisher resends its
      // snapshot.
      if (PresetPacket.TryRead(bytes, _board, false, out _, out _)) { if (IsPublisher) _publish = true; return; }
      if (!_gmActors.Contains(sender)) return;
      // The lower actor ID wins: a local GM ignores snapshots from higher IDs, and a confirmed
      // publisher is replaced only by a GM whose ID is not higher.
      if (_localGm && sender > _localActor) return;
      if (_confirmedRemotePublisher != 0 && _gmActors.Contains(_confirmedRemotePublisher) && sender > _confirmedRemotePublisher) return;
      if (!PresetPacket.TryRead(bytes, _board, true, out uint revision, out PresetLibrary library)) return;
      // Repeated or older revisions from the current publisher are dropped. A snapshot from a
      // different qualifying GM is taken whatever its revision.
      if (_confirmedRemotePublisher == sender && revision <= _receivedRevision) return;
      _confirmedRemotePublisher = sender; _remote = library; _receivedRevision = revision; _publish = false; _unansweredRequests = 0;
    }

    public void Tick(float now, Func<int, byte[], bool> send) {
      if (_board == Guid.Empty || _localActor <= 0) return;
      if (IsPublisher) {
        // A publisher that sees a lower-ID GM sends it up to three successful requests, at least 3
        // seconds apart. A snapshot in reply makes this side a follower through Receive.
        if (HasLowerIdRemoteGm(out int lower) && _lowerGmProbes < 3 && now >= _nextProbeLowerGm) { _nextProbeLowerGm = now + 3f; if (send(lower, PresetPacket.Encode(_board, 0, null))) _lowerGmProbes++; }
        if (_deferInitialPublish) { _deferInitialPublish = false; _nextSend = now + 0.35f; return; }
        if (_publish && now >= _nextSend) { _nextSend = now + 0.15f; _publish = !send(0, PresetPacket.Encode(_board, _revision, Local)); }
      } else if (Following && _remote == null && _gmActors.Count > 0 && _unansweredRequests < MaxUnansweredRequests && now >= _nextSend) {
        int target = GetRequestTarget();
        if (target >= 0) {
          // Request gaps double up to 12 seconds, giving 2, 4, 8, 12, 12. Only successful sends
          // count toward the limit of six unanswered requests, and any accepted snapshot resets
          // that count.
          _nextSend = now + _requestInterval; _requestInterval = Math.Min(12f, _requestInterval * 2f);
          if (send(target, PresetPacket.Encode(_board, 0, null))) _unansweredRequests++;
        }
      }
    }

    /// <summary>
    /// The target is -1 when there is no lower-ID GM, that GM's actor when there is exactly one,
    /// and 0, meaning broadcast, when there are several.
    /// </summary>
    private bool HasLowerIdRemoteGm(out int target) { target = -1; int count = 0; foreach (int actor in _gmActors) if (actor > 0 && actor < _localActor) { target = actor; count++; } if (count > 1) target = 0; return count > 0; }

    private int GetRequestTarget() {
      if (_confirmedRemotePublisher > 0 && _gmActors.Contains(_confirmedRemotePublisher)) return _confirmedRemotePublisher;
      int target = -1, count = 0;
      foreach (int actor in _gmActors) if (actor != _localActor) { target = actor; count++; }
      // Uses the same encoding over GMs other than the local actor: -1 when there is nobody to
      // ask, one GM's actor, or 0 to broadcast.
      return count == 0 ? -1 : count == 1 ? target : 0;
    }
  }
}
