// Stand-in for Photon (PUN) as a game's room server: the host sets the room state and players, reads the events
// the code raised (PhotonNetwork.SentEvents) and delivers remote events with PhotonNetwork.Deliver.
using System.Collections.Generic;

public enum EventCaching : byte
{
    DoNotCache = 0
}

public enum ReceiverGroup : byte
{
    Others = 0
}

public class RaiseEventOptions
{
    public EventCaching CachingOption;
    public ReceiverGroup Receivers;
    public int[] TargetActors;
}

public class PhotonPlayer
{
    public PhotonPlayer(int id) { ID = id; }

    public int ID { get; }
    public bool IsInactive { get; set; }
}

public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);

    /// <summary>One event raised by the code; Options is a copy taken when it was sent.</summary>
    public sealed class SentEvent
    {
        public byte Code;
        public object Content;
        public bool Reliable;
        public RaiseEventOptions Options;
        public byte[] Bytes => Content as byte[];
    }

    public static EventCallback OnEventCall;
    public static readonly List<SentEvent> SentEvents = new List<SentEvent>();

    public static bool inRoom { get; set; }
    public static PhotonPlayer player { get; set; }
    public static PhotonPlayer[] otherPlayers { get; set; } = new PhotonPlayer[0];

    /// <summary>Records the event and answers true; outside a room nothing is sent and it answers false, as Photon does.</summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
    {
        if (!inRoom) return false;
        options ??= new RaiseEventOptions();
        var copy = new RaiseEventOptions { CachingOption = options.CachingOption, Receivers = options.Receivers, TargetActors = (int[])options.TargetActors?.Clone() };
        SentEvents.Add(new SentEvent { Code = eventCode, Content = eventContent, Reliable = sendReliable, Options = copy });
        return true;
    }

    /// <summary>Host call: a remote player's event arrives, raising OnEventCall.</summary>
    public static void Deliver(byte eventCode, object content, int senderId) => OnEventCall?.Invoke(eventCode, content, senderId);

    /// <summary>Host call: leaves the room and forgets players, sent events and callbacks.</summary>
    public static void Reset()
    {
        inRoom = false;
        player = null;
        otherPlayers = new PhotonPlayer[0];
        SentEvents.Clear();
        OnEventCall = null;
    }
}
