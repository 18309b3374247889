// Stand-in for Valheim's game assembly (assembly_valheim): a plain world of the types and members
// the plugin reads by reflection, filled and changed by WorldFile from a JSON file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

public sealed class World { public long m_uid; public string m_name, m_seedName; }
public sealed class PlayerInfo { public string m_name; public ZDOID m_characterID; public bool m_publicPosition; public Vector3 m_position; }
public sealed class ZNet {
    public static ZNet instance;
    internal World World;
    internal bool Hosting;
    public World GetWorld() { return World; }
    /// <summary>
    /// Every player, the local one too; a position is sent only when the player shares it.
    /// </summary>
    public List<PlayerInfo> GetPlayerList() { return Player.GetAllPlayers().Select(p => new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID(), m_publicPosition = p.PublicPosition, m_position = p.PublicPosition ? p.transform.position : Vector3.zero }).ToList(); }
    public bool IsServer() { return Hosting; }
}

public readonly struct ZDOID {
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public override string ToString() { return UserID + ":" + ID; }
}
public sealed class ZDO {
    public ZDOID m_uid;
    internal int Prefab;
    internal Vector3 Position;
    internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, long> Longs = new Dictionary<int, long>();
    public float GetFloat(int hash, float defaultValue = 0) { return Floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0) { return Longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public int GetPrefab() { return Prefab; }
    public Vector3 GetPosition() { return Position; }
}
public static class ZDOVars {
    /// <summary>
    /// These keys come from string.GetHashCode rather than the stable string hash the game uses, so
    /// their values differ from the game's.
    /// </summary>
    public static readonly int s_fuel = "fuel".GetHashCode(), s_creator = "creator".GetHashCode(), s_health = "health".GetHashCode();
}
public sealed class ZDOMan {
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Action<ZDO> m_onZDODestroyed;
    public void DestroyZDO(ZDO zdo) { if (m_objectsByID.Remove(zdo.m_uid)) m_onZDODestroyed?.Invoke(zdo); }
}
/// <summary>
/// Prefabs by the hash of their name; they are not scene objects.
/// </summary>
public sealed class ZNetScene {
    public static ZNetScene instance;
    internal readonly Dictionary<int, GameObject> Prefabs = new Dictionary<int, GameObject>();
    public GameObject GetPrefab(int hash) { return Prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }
}
public sealed class ZNetView : MonoBehaviour {
    internal ZDO Zdo;
    public bool IsValid() { return Zdo != null; }
    public ZDO GetZDO() { return Zdo; }
    internal static ZDO Of(Component c) { return (c.GetComponent(typeof(ZNetView)) as ZNetView)?.Zdo; }
}

/// <summary>
/// Island heights are domes from their height at the centre down to the sea floor, 40 m below the
/// water, at the radius; where islands overlap the higher wins. Off every island is Ocean.
/// </summary>
public sealed class WorldGenerator {
    public sealed class Island { public float x, z, radius, height; public Biome biome; }
    public static WorldGenerator instance;
    internal List<Island> Islands = new List<Island>();
    internal float Floor => ZoneSystem.instance.m_waterLevel - 40;
    float Height(Island i, float x, float z) {
        double d = Math.Sqrt((x - i.x) * (x - i.x) + (z - i.z) * (z - i.z)) / i.radius;
        return d >= 1 ? Floor : Floor + (i.height - Floor) * (float)Math.Sqrt(1 - d * d);
    }
    public float GetHeight(float x, float z) { return Islands.Select(i => Height(i, x, z)).DefaultIfEmpty(Floor).Max(); }
    public Biome GetBiome(float x, float z) {
        var top = Islands.OrderByDescending(i => Height(i, x, z)).FirstOrDefault();
        return top == null || Height(top, x, z) <= Floor ? Biome.Ocean : top.biome;
    }
}
public sealed class ZoneSystem {
    public sealed class ZoneLocation { public string m_name; }
    public sealed class LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public static ZoneSystem instance;
    public float m_waterLevel = 30;
    internal List<LocationInstance> Locations = new List<LocationInstance>();
    public List<LocationInstance> GetLocationList() { return Locations; }
}

public sealed class RandomEvent { public string m_name, m_startMessage; public Vector3 m_pos; public float m_time; internal float Radius; }
public sealed class RandEventSystem {
    public static RandEventSystem instance;
    internal RandomEvent Current;
    public RandomEvent GetCurrentRandomEvent() { return Current; }
    public RandomEvent GetActiveEvent() { return Current; }
    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 point) { return (point.x - re.m_pos.x) * (point.x - re.m_pos.x) + (point.z - re.m_pos.z) * (point.z - re.m_pos.z) <= re.Radius * re.Radius; }
}

public class Character : MonoBehaviour {
    static readonly List<Character> characters = new List<Character>();
    public ZNetView m_nview;
    public string m_name;
    internal Faction Faction;
    internal int Level = 1;
    internal bool Tamed, Dead;
    internal float Health, MaxHealth;
    protected void Awake() { characters.Add(this); }
    protected void OnDestroy() { characters.Remove(this); }
    public static List<Character> GetAllCharacters() { return characters.ToList(); }
    public virtual bool IsPlayer() { return false; }
    public bool IsDead() { return Dead; }
    public Faction GetFaction() { return Faction; }
    public string GetHoverName() { return Localization.instance == null ? m_name : Localization.instance.Localize(m_name); }
    public bool IsTamed() { return Tamed; }
    public int GetLevel() { return Level; }
    public ZDOID GetZDOID() { return m_nview.IsValid() ? m_nview.GetZDO().m_uid : default; }
    public float GetHealth() { return Health; }
    public float GetMaxHealth() { return MaxHealth; }
    public BaseAI GetBaseAI() { return GetComponent(typeof(BaseAI)) as BaseAI; }
}
public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public sealed class Player : Character {
    public static Player m_localPlayer;
    internal long Id;
    internal bool PublicPosition = true;
    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return Id; }
    public string GetPlayerName() { return m_name; }
    public Biome GetCurrentBiome() { return WorldGenerator.instance.GetBiome(transform.position.x, transform.position.z); }
    public static List<Player> GetAllPlayers() { return GetAllCharacters().OfType<Player>().ToList(); }
    /// <summary>
    /// Writes the message to the console as "[type] text"; the game shows it on the HUD instead.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null, bool silent = false) { Console.WriteLine("[" + type + "] " + msg); }
}
/// <summary>
/// Enmity is the file's "hostile" flag rather than a faction table.
/// </summary>
public class BaseAI : MonoBehaviour {
    internal bool Hostile, Alerted;
    internal Character Target;
    internal Component StaticTarget;
    public bool IsEnemy(Character other) { return Hostile; }
    public bool IsAlerted() { return Alerted; }
    public Character GetTargetCreature() { return Target ? Target : null; }
    public Component GetStaticTarget() { return StaticTarget ? StaticTarget : null; }
}
public sealed class AnimalAI : BaseAI { }
public sealed class Tameable : MonoBehaviour { internal bool Hungry; public bool IsHungry() { return Hungry; } }
public sealed class Leviathan : MonoBehaviour { public bool m_left; public ZNetView m_nview; }

public sealed class WearNTear : MonoBehaviour {
    public float m_health;
    /// <summary>
    /// Current health is the object's record, out of m_health.
    /// </summary>
    public float GetHealthPercentage() { return Math.Max(0, Math.Min(1, ZNetView.Of(this).GetFloat(ZDOVars.s_health, m_health) / m_health)); }
}
public sealed class Piece : MonoBehaviour {
    public string m_name;
    public long GetCreator() { return ZNetView.Of(this)?.GetLong(ZDOVars.s_creator) ?? 0; }
    public bool IsPlacedByPlayer() { return GetCreator() != 0; }
}
public sealed class Fireplace : MonoBehaviour {
    public float m_maxFuel;
    public bool m_infiniteFuel;
    internal bool Burning;
    public bool IsBurning() { return Burning; }
}
public sealed class TeleportWorld : MonoBehaviour { internal bool Connected; public bool HaveTarget() { return Connected; } }
public sealed class TombStone : MonoBehaviour { internal string Owner; public string GetOwnerName() { return Owner; } }
public sealed class Ship : MonoBehaviour {
    public enum Speed { Stop, Back, Slow, Half, Full }
    internal static Ship Local;
    internal float Velocity, WindFactor;
    internal Speed Setting;
    public static Ship GetLocalShip() { return Local ? Local : null; }
    public float GetSpeed() { return Velocity; }
    public Speed GetSpeedSetting() { return Setting; }
    public float GetWindAngleFactor() { return WindFactor; }
}
public sealed class ItemDrop : MonoBehaviour {
    public sealed class ItemData { public int m_quality; }
    public ItemData m_itemData = new ItemData();
}
public sealed class Fish : MonoBehaviour {
    public static List<Fish> Instances { get; } = new List<Fish>();
    public ItemDrop m_itemDrop;
    public string m_name;
    internal bool OutOfWater;
    void Awake() { Instances.Add(this); }
    void OnDestroy() { Instances.Remove(this); }
    public string GetHoverName() { return Localization.instance == null ? m_name : Localization.instance.Localize(m_name); }
    public bool IsOutOfWater() { return OutOfWater; }
}
public sealed class MineRock5 : MonoBehaviour {
    public sealed class HitArea { public float m_health; }
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public bool AllDestroyed() { return m_hitAreas.All(h => h.m_health <= 0); }
}

public sealed class Minimap {
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Boss }
    public sealed class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; }
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    public bool m_hasGenerated = true;
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked) {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }
    /// <summary>
    /// Prints the pins marked to be saved to the console rather than storing them with the player's
    /// map data as the game does.
    /// </summary>
    public void SaveMapData() { Console.WriteLine("[Map] saved pins: " + string.Join("; ", m_pins.Where(p => p.m_save).Select(p => p.m_name + " (" + p.m_type + ") at " + p.m_pos.x + ", " + p.m_pos.z))); }
}
public sealed class Menu { public static Menu instance; internal bool Visible; public bool IsVisible() { return Visible; } }
public sealed class Hud { public static Hud instance; public bool m_userHidden; }
public static class Talker { public enum Type { Whisper, Normal, Shout, Ping } }
public sealed class Chat {
    public sealed class WorldTextInstance { public Talker.Type m_type; public Vector3 m_position; public long m_talkerID; public float m_timer; public string m_name; }
    public static Chat instance;
    public readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    /// <summary>
    /// The local player's ping, as the game echoes it back: it replaces their earlier one.
    /// </summary>
    public void SendPing(Vector3 position) {
        Player p = Player.m_localPlayer;
        m_worldTexts.RemoveAll(t => t.m_type == Talker.Type.Ping && t.m_talkerID == p.GetPlayerID());
        m_worldTexts.Add(new WorldTextInstance { m_type = Talker.Type.Ping, m_position = position, m_talkerID = p.GetPlayerID(), m_name = p.GetPlayerName() });
    }
}
public sealed class EnvSetup { public string m_name; }
public sealed class EnvMan {
    public static EnvMan instance;
    internal Vector3 Wind;
    internal float Intensity;
    internal EnvSetup Environment;
    public Vector3 GetWindDir() { return Wind; }
    public float GetWindIntensity() { return Intensity; }
    public EnvSetup GetCurrentEnvironment() { return Environment; }
}
/// <summary>
/// Replaces each "$token" it knows and leaves the others.
/// </summary>
public sealed class Localization {
    public static Localization instance;
    internal Dictionary<string, string> Words = new Dictionary<string, string>();
    public string Localize(string text) { return Regex.Replace(text ?? "", @"\$\w+", m => Words.TryGetValue(m.Value, out string word) ? word : m.Value); }
}
