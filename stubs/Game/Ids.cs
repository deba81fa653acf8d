// Stand-in for the game's id types: value ids over a GUID, compared by value.
using System;
using Bounce.Unmanaged;

namespace Bounce.Unmanaged
{
    public readonly struct NGuid : IEquatable<NGuid>
    {
        private readonly Guid _value;
        public NGuid(Guid value) { _value = value; }
        public static readonly NGuid Empty = default;
        public static NGuid NewGuid() => new NGuid(Guid.NewGuid());
        public bool Equals(NGuid o) => _value == o._value;
        public override bool Equals(object o) => o is NGuid g && Equals(g);
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value.ToString();
        public static bool operator ==(NGuid a, NGuid b) => a._value == b._value;
        public static bool operator !=(NGuid a, NGuid b) => a._value != b._value;
        public static explicit operator Guid(NGuid g) => g._value;
    }
}

namespace Bounce
{
    public readonly struct CreatureGuid : IEquatable<CreatureGuid>
    {
        public readonly NGuid Value;
        public CreatureGuid(NGuid value) { Value = value; }
        public static CreatureGuid New() => new CreatureGuid(NGuid.NewGuid());
        public bool Equals(CreatureGuid o) => Value == o.Value;
        public override bool Equals(object o) => o is CreatureGuid g && Equals(g);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(CreatureGuid a, CreatureGuid b) => a.Value == b.Value;
        public static bool operator !=(CreatureGuid a, CreatureGuid b) => a.Value != b.Value;
    }

    public readonly struct PlayerGuid : IEquatable<PlayerGuid>
    {
        public readonly NGuid Value;
        public PlayerGuid(NGuid value) { Value = value; }
        public static PlayerGuid New() => new PlayerGuid(NGuid.NewGuid());
        public bool Equals(PlayerGuid o) => Value == o.Value;
        public override bool Equals(object o) => o is PlayerGuid g && Equals(g);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public readonly struct BoardGuid
    {
        public readonly NGuid Value;
        public BoardGuid(NGuid value) { Value = value; }
    }

    /// <summary>The board the session is in; valid once it names a board.</summary>
    public readonly struct BoardInfo
    {
        public readonly BoardGuid Id;
        public BoardInfo(BoardGuid id) { Id = id; }
        public bool IsValid => Id.Value != NGuid.Empty;
    }
}

public readonly struct ClientGuid : IEquatable<ClientGuid>
{
    public readonly NGuid Value;
    public ClientGuid(NGuid value) { Value = value; }
    public bool Equals(ClientGuid o) => Value == o.Value;
    public override bool Equals(object o) => o is ClientGuid g && Equals(g);
    public override int GetHashCode() => Value.GetHashCode();
}

public enum ClientMode { Player, GameMaster }

namespace TaleSpire.ContentManagement
{
    public readonly struct ContentGuid : IEquatable<ContentGuid>
    {
        public readonly NGuid Value;
        public ContentGuid(NGuid value) { Value = value; }
        public static ContentGuid New() => new ContentGuid(NGuid.NewGuid());
        public bool Equals(ContentGuid o) => Value == o.Value;
        public override bool Equals(object o) => o is ContentGuid g && Equals(g);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }
}
