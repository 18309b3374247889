// Part of the Valheim stand-in: puts the world file (its fields are in the README) into the
// stand-in game, and applies each later version as a change to the same world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public static class WorldFile {
    sealed class Data {
        public Meta world;
        public bool hosting, menu, hudHidden;
        public float waterLevel = 30;
        public string environment;
        public List<WorldGenerator.Island> terrain = new List<WorldGenerator.Island>();
        public Entry player;
        public List<Entry> players = new List<Entry>(), creatures = new List<Entry>(), leviathans = new List<Entry>(), pieces = new List<Entry>(), boats = new List<Entry>(), graves = new List<Entry>(), fish = new List<Entry>(), rocks = new List<Entry>(), locations = new List<Entry>(), pins = new List<Entry>(), pings = new List<Entry>();
        public Raid raid;
        public Wind wind = new Wind();
        public Dictionary<string, string> localization = new Dictionary<string, string>();
    }
    sealed class Meta { public long uid; public string name, seed; }
    sealed class Raid { public string name, message; public float x, z, radius = 96, time; }
    sealed class Wind { public float x, z, intensity; }
    /// <summary>
    /// The fields of every listed object; each kind reads its own. Health is out of maxHealth.
    /// </summary>
    sealed class Entry {
        public int zdo, level = 1, quality = 1, targetPiece;
        public long id, creator, sender;
        public string prefab = "", name = "", owner = "";
        public float x, y, z, heading, maxHealth = 100, fuel, maxFuel, speed, windFactor, timer;
        public float? health;
        public float[] sections = new float[0];
        public bool dead, tamed, animalAI, hostile, alerted, targetsPlayer, infiniteFuel, burning, aboard, outOfWater, left, placed, save = true, loaded = true, @public = true;
        public bool? hungry, portal;
        public Faction faction = Faction.ForestMonsters;
        public Ship.Speed speedSetting;
        public Minimap.PinType type = Minimap.PinType.Icon3;
    }
    sealed class Thing { public string Kind; public ZDO Zdo; public GameObject Go; }
    static readonly Dictionary<int, Thing> things = new Dictionary<int, Thing>();
    static string pinsText, pingsText;

    /// <summary>
    /// An object that keeps its zdo stays the same object with new values; one that is gone is
    /// destroyed through ZDOMan; a piece with "loaded" false keeps only its record. The raid stays
    /// the same event while its name does; pins and pings are replaced only when they change.
    /// </summary>
    public static void Apply(string json) {
        Data d = JsonConvert.DeserializeObject<Data>(json);
        if (d?.world == null) throw new InvalidDataException("A world file needs \"world\".");
        ZNet.instance ??= new ZNet(); ZDOMan.instance ??= new ZDOMan(); ZNetScene.instance ??= new ZNetScene(); WorldGenerator.instance ??= new WorldGenerator(); ZoneSystem.instance ??= new ZoneSystem();
        RandEventSystem.instance ??= new RandEventSystem(); Minimap.instance ??= new Minimap(); Menu.instance ??= new Menu(); Hud.instance ??= new Hud(); Chat.instance ??= new Chat(); EnvMan.instance ??= new EnvMan(); Localization.instance ??= new Localization();
        ZNet.instance.World = new World { m_uid = d.world.uid, m_name = d.world.name, m_seedName = d.world.seed };
        ZNet.instance.Hosting = d.hosting;
        ZoneSystem.instance.m_waterLevel = d.waterLevel;
        WorldGenerator.instance.Islands = d.terrain;
        ZoneSystem.instance.Locations = d.locations.Select(l => new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_name = l.name }, m_position = new Vector3(l.x, 0, l.z), m_placed = l.placed }).ToList();
        var seen = new HashSet<int>();
        foreach (var e in new[] { d.player }.Where(p => p != null).Concat(d.players)) ((Player)Character(Put(e, "player", "Player", seen), e, Faction.Players)).Id = e.id;
        Player.m_localPlayer = d.player == null ? null : things[d.player.zdo].Go.GetComponent<Player>();
        foreach (var e in d.pieces) {
            var t = Put(e, "piece", e.prefab, seen);
            t.Zdo.Longs[ZDOVars.s_creator] = e.creator; t.Zdo.Floats[ZDOVars.s_health] = e.health ?? e.maxHealth; t.Zdo.Floats[ZDOVars.s_fuel] = e.fuel;
            if (!ZNetScene.instance.Prefabs.ContainsKey(t.Zdo.Prefab)) {
                var prefab = new GameObject(e.prefab, true);
                prefab.AddComponent<Piece>().m_name = e.name; prefab.AddComponent<WearNTear>().m_health = e.maxHealth;
                ZNetScene.instance.Prefabs[t.Zdo.Prefab] = prefab;
            }
            if (!t.Go) continue;
            Need<Piece>(t.Go).m_name = e.name; Need<WearNTear>(t.Go).m_health = e.maxHealth;
            if (e.maxFuel > 0 || e.infiniteFuel) { var f = Need<Fireplace>(t.Go); f.m_maxFuel = e.maxFuel; f.m_infiniteFuel = e.infiniteFuel; f.Burning = e.burning; }
            if (e.portal != null) Need<TeleportWorld>(t.Go).Connected = e.portal.Value;
        }
        foreach (var e in d.creatures) {
            var t = Put(e, "creature", e.prefab, seen);
            Character(t, e, e.faction);
            BaseAI ai = t.Go.GetComponent<BaseAI>() ?? (e.animalAI ? t.Go.AddComponent<AnimalAI>() : t.Go.AddComponent<BaseAI>());
            ai.Hostile = e.hostile; ai.Alerted = e.alerted; ai.Target = e.targetsPlayer ? Player.m_localPlayer : null;
            ai.StaticTarget = things.TryGetValue(e.targetPiece, out Thing target) && target.Go ? target.Go.GetComponent<Piece>() : null;
            if (e.tamed || e.hungry != null) Need<Tameable>(t.Go).Hungry = e.hungry == true;
        }
        foreach (var e in d.leviathans) { var t = Put(e, "leviathan", "Leviathan", seen); var l = Need<Leviathan>(t.Go); l.m_left = e.left; l.m_nview = t.Go.GetComponent<ZNetView>(); }
        Ship.Local = null;
        foreach (var e in d.boats) {
            var t = Put(e, "boat", e.prefab, seen);
            t.Zdo.Floats[ZDOVars.s_health] = e.health ?? e.maxHealth;
            Need<WearNTear>(t.Go).m_health = e.maxHealth;
            var ship = Need<Ship>(t.Go); ship.Velocity = e.speed; ship.Setting = e.speedSetting; ship.WindFactor = e.windFactor;
            if (e.aboard) Ship.Local = ship;
        }
        foreach (var e in d.graves) Need<TombStone>(Put(e, "grave", "Player_tombstone", seen).Go).Owner = e.owner;
        foreach (var e in d.fish) {
            var t = Put(e, "fish", e.prefab, seen);
            var f = Need<Fish>(t.Go); f.m_name = e.name; f.OutOfWater = e.outOfWater; f.m_itemDrop = Need<ItemDrop>(t.Go); f.m_itemDrop.m_itemData.m_quality = e.quality;
        }
        foreach (var e in d.rocks) Need<MineRock5>(Put(e, "rock", e.prefab, seen).Go).m_hitAreas = e.sections.Select(h => new MineRock5.HitArea { m_health = h }).ToList();
        foreach (int zdo in things.Keys.Except(seen).ToList()) Remove(zdo);

        RandEventSystem events = RandEventSystem.instance;
        if (d.raid == null) events.Current = null;
        else {
            if (events.Current == null || events.Current.m_name != d.raid.name) events.Current = new RandomEvent { m_name = d.raid.name };
            events.Current.m_startMessage = d.raid.message; events.Current.m_pos = new Vector3(d.raid.x, 0, d.raid.z); events.Current.m_time = d.raid.time; events.Current.Radius = d.raid.radius;
        }
        string pins = JsonConvert.SerializeObject(d.pins), pings = JsonConvert.SerializeObject(d.pings);
        if (pins != pinsText) {
            pinsText = pins;
            Minimap.instance.m_pins.Clear();
            foreach (var p in d.pins) Minimap.instance.AddPin(new Vector3(p.x, 0, p.z), p.type, p.name, p.save, false);
        }
        if (pings != pingsText) {
            pingsText = pings;
            Chat.instance.m_worldTexts.Clear();
            Chat.instance.m_worldTexts.AddRange(d.pings.Select(p => new Chat.WorldTextInstance { m_type = Talker.Type.Ping, m_position = new Vector3(p.x, 0, p.z), m_talkerID = p.sender, m_timer = p.timer, m_name = p.name }));
        }
        EnvMan.instance.Wind = new Vector3(d.wind.x, 0, d.wind.z); EnvMan.instance.Intensity = d.wind.intensity;
        EnvMan.instance.Environment = d.environment == null ? null : new EnvSetup { m_name = d.environment };
        Menu.instance.Visible = d.menu; Hud.instance.m_userHidden = d.hudHidden; Localization.instance.Words = d.localization;
    }

    /// <summary>
    /// The object with this zdo, made anew when it is new or was another kind. Its record holds
    /// the prefab and position; its scene object stands at the file's position and heading.
    /// </summary>
    static Thing Put(Entry e, string kind, string prefab, HashSet<int> seen) {
        if (!seen.Add(e.zdo)) throw new InvalidDataException("zdo " + e.zdo + " is used twice.");
        if (things.TryGetValue(e.zdo, out Thing t) && t.Kind != kind) { Remove(e.zdo); t = null; }
        if (t == null) things[e.zdo] = t = new Thing { Kind = kind, Zdo = new ZDO { m_uid = new ZDOID(1, (uint)e.zdo) } };
        ZDOMan.instance.m_objectsByID[t.Zdo.m_uid] = t.Zdo;
        t.Zdo.Prefab = prefab.GetHashCode(); t.Zdo.Position = new Vector3(e.x, e.y, e.z);
        if (!e.loaded) { UnityEngine.Object.Destroy(t.Go); t.Go = null; return t; }
        if (!t.Go) { t.Go = new GameObject(prefab + "(Clone)"); t.Go.AddComponent<ZNetView>().Zdo = t.Zdo; }
        t.Go.transform.position = t.Zdo.Position; t.Go.transform.eulerAngles = new Vector3(0, e.heading, 0);
        return t;
    }
    static Character Character(Thing t, Entry e, Faction faction) {
        var c = (Character)t.Go.GetComponent<Character>() ?? (t.Kind == "player" ? t.Go.AddComponent<Player>() : t.Go.AddComponent<Character>());
        c.m_nview = t.Go.GetComponent<ZNetView>(); c.m_name = e.name; c.Faction = faction; c.Level = e.level; c.Tamed = e.tamed; c.Dead = e.dead; c.MaxHealth = e.maxHealth; c.Health = e.health ?? e.maxHealth;
        if (c is Player p) p.PublicPosition = e.@public;
        return c;
    }
    static T Need<T>(GameObject go) where T : Component { return go.GetComponent<T>() ?? go.AddComponent<T>(); }
    static void Remove(int zdo) {
        Thing t = things[zdo];
        things.Remove(zdo);
        UnityEngine.Object.Destroy(t.Go);
        ZDOMan.instance.DestroyZDO(t.Zdo);
    }
}
