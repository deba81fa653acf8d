// Stand-in for the game's creatures, clients and players: creature tokens as components and the
// static state about them that a host fills in (see GameHost).
using System.Collections.Generic;
using System.Linq;
using Bounce;
using Bounce.Singletons;
using DataModel;
using UnityEngine;

namespace DataModel
{
    public struct CreatureStateFlags
    {
        public bool ExplicitlyHidden;
    }

    public struct CreatureDataV4
    {
        public CreatureStateFlags StateFlags;
        public Range ActiveMorphRange;
        public Range GetRangeForActiveMorph() => ActiveMorphRange;

        /// <summary>A vision range in tiles; negative means none.</summary>
        public readonly struct Range
        {
            private readonly float _tiles;
            public Range(float tiles) { _tiles = tiles; }
            public float ToFloat() => _tiles;
        }
    }
}

public class CreatureMorph
{
    public string Name;
}

/// <summary>A creature token on the board; it is known to the presenter while its component exists.</summary>
public class CreatureBoardAsset : MonoBehaviour
{
    public CreatureGuid CreatureId;
    public string Name;
    public float Scale = 1f;
    public Transform HookHead;
    public CreatureMorph ActiveMorph;
    public bool Hidden;
    /// <summary>The active morph's vision range in tiles; negative means none.</summary>
    public float VisionRange = -1f;

    public bool TryGetActiveMorph(ref CreatureMorph morph)
    {
        morph = ActiveMorph;
        return morph != null;
    }

    private void Awake() => CreaturePresenter.Assets.Add(this);
    private void OnDestroy() => CreaturePresenter.Assets.Remove(this);
}

public class CreaturePresenter : PhotonSimpleSingletonBehaviour<CreaturePresenter>
{
    internal static readonly List<CreatureBoardAsset> Assets = new List<CreatureBoardAsset>();

    public static bool TryGetAsset(CreatureGuid id, ref CreatureBoardAsset asset)
    {
        CreatureBoardAsset found = Assets.FirstOrDefault(a => a != null && a.CreatureId == id);
        if (found == null) return false;
        asset = found;
        return true;
    }

    public static IReadOnlyList<CreatureBoardAsset> GetTempReadOnlyViewOfAllCreatureAssets() => Assets;
}

public class CreatureManager : SimpleSingletonBehaviour<CreatureManager>
{
    private static readonly Dictionary<CreatureGuid, HashSet<PlayerGuid>> _creatureToOwnersMap = new Dictionary<CreatureGuid, HashSet<PlayerGuid>>();
    public static readonly HashSet<CreatureGuid> ActiveParty = new HashSet<CreatureGuid>();

    public static void AddOwner(CreatureGuid creature, PlayerGuid player)
    {
        if (!_creatureToOwnersMap.TryGetValue(creature, out HashSet<PlayerGuid> owners))
            _creatureToOwnersMap[creature] = owners = new HashSet<PlayerGuid>();
        owners.Add(player);
    }

    public static void ClearOwnersAndParty() { _creatureToOwnersMap.Clear(); ActiveParty.Clear(); }

    public static bool DoesPlayerOwnCreature(PlayerGuid player, CreatureGuid creature) =>
        _creatureToOwnersMap.TryGetValue(creature, out HashSet<PlayerGuid> owners) && owners.Contains(player);

    /// <summary>Owners control their creatures.</summary>
    public static bool PlayerCanControlCreature(PlayerGuid player, CreatureGuid creature) => DoesPlayerOwnCreature(player, creature);

    public static bool CreatureIsInActiveParty(CreatureGuid creature) => ActiveParty.Contains(creature);

    /// <summary>The players holding the creature's keys: its owners.</summary>
    public static bool TryGetCreaturesKeysIds(CreatureGuid creature, out PlayerGuid[] players)
    {
        players = _creatureToOwnersMap.TryGetValue(creature, out HashSet<PlayerGuid> owners) ? owners.ToArray() : null;
        return players != null;
    }

    public static bool TryGetCreatureData(CreatureGuid creature, ref CreatureDataV4 data)
    {
        CreatureBoardAsset asset = null;
        if (!CreaturePresenter.TryGetAsset(creature, ref asset)) return false;
        data = new CreatureDataV4
        {
            StateFlags = new CreatureStateFlags { ExplicitlyHidden = asset.Hidden },
            ActiveMorphRange = new CreatureDataV4.Range(asset.VisionRange),
        };
        return true;
    }
}

public class LocalClient : SimpleSingletonBehaviour<LocalClient>
{
    public static bool IsInGmMode { get; set; }
    public static CreatureGuid SelectedCreatureId { get; set; }
    public static bool HasControlOfCreature(CreatureGuid creature) => CreatureManager.PlayerCanControlCreature(LocalPlayer.Id, creature);
}

public static class LocalPlayer
{
    public static PlayerGuid Id { get; set; }
}

public class VisionLimitManager : SimpleSingletonBehaviour<VisionLimitManager>
{
    public readonly HashSet<PlayerGuid> LimitedPlayers = new HashSet<PlayerGuid>();
    public bool GetPlayerVisionLimitState(PlayerGuid player) => LimitedPlayers.Contains(player);
}
