/*
 * Runs inside Valheim as a BepInEx plugin that serves a loopback HTTP bridge to a browser map and
 * feeds it JSON snapshots of the live game. The Unity main thread polls the game twice a second in
 * Update and reaches game types only through reflection (GameType, Read, Call). Each poll rebuilds
 * volatile byte-array snapshots for player state, locations, creatures, minerals, alerts and
 * visibility records, and a coroutine renders a terrain PNG once per world. A listener thread
 * passes each request to the thread pool, which serves those snapshots directly and only queues
 * writes (pin imports, alert settings, visibility commands). The main thread drains the queues and
 * writes outcomes into job records that clients poll, and a world or character change clears every
 * feed.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace ValheimWayfinder {
    [BepInPlugin("local.example.valheimwayfinder", "Valheim Wayfinder", "1.8.0")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Receives every scan's sightings in CaptureRareAlerts, and only the list its Observe call
        /// returns becomes new alert events and HUD messages.
        /// </summary>
        private readonly RareAlertDetector rareDetector = new RareAlertDetector();
        /// <summary>
        /// Newest-first list of (capture time, event JSON) pairs, trimmed to 40 entries after each
        /// scan; the JSON strings are spliced unchanged into the alerts feed.
        /// </summary>
        private readonly List<Tuple<long, string>> alertHistory = new List<Tuple<long, string>>();
        /// <summary>
        /// Hands (request id, raw body) pairs from request threads to the main thread;
        /// RespondAlertSettings refuses new requests while four are pending.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<string, string>> alertSettingsQueue = new ConcurrentQueue<Tuple<string, string>>();
        /// <summary>
        /// Placeholder feed served until PublishAlerts first runs; the field is volatile because
        /// request threads read the reference while the main thread replaces the whole array.
        /// </summary>
        private volatile byte[] alertData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":\"\",\"seed\":\"\",\"events\":[]}");
        /// <summary>
        /// Id of the character the alert state belongs to; when ProcessAlertSettings sees a
        /// different id it clears all alert state first.
        /// </summary>
        private string alertPlayerId = "";
        private string alertLastRequest = "";
        private string alertSettingsError = "";
        private string alertError = "";
        /// <summary>
        /// Raw JSON fragment for the raid the player is inside, or the literal null; it is pasted
        /// into the feed without quoting.
        /// </summary>
        private string alertRaidJson = "null";
        /// <summary>
        /// Random per plugin load and prefixed to every event id, so ids stay distinct across
        /// sessions even though alertSequence starts again at zero.
        /// </summary>
        private string alertSession = Guid.NewGuid().ToString("N");
        private ConfigEntry<bool> alertEnabled, alertAnimals, alertRaids, alertSerpents, alertLeviathans, alertMinibosses, alertInGame, alertWildOnly;
        private ConfigEntry<int> alertStars, alertRadius;
        private ConfigEntry<string> alertSpecies;
        /// <summary>
        /// alertRevision changes the published alertVersion so clients refetch; raidSequence gives
        /// each raid occurrence its own sighting id, "raid:N".
        /// </summary>
        private int alertRevision, alertSequence, raidSequence;
        /// <summary>
        /// The raid object and its m_time from the previous scan, used to tell a continuing raid
        /// from a new or restarted one.
        /// </summary>
        private object observedRaid;
        private float observedRaidTime, nextLeviathanScan, nextHudAlert;
        /// <summary>
        /// At most one sighting waits for the centre-screen message; pendingHudCount counts every
        /// fresh sighting gathered since the last message, and pendingHudAt is when the latest
        /// batch arrived.
        /// </summary>
        private AlertSighting pendingHudAlert;
        private int pendingHudCount;
        private long pendingHudAt;
        /// <summary>
        /// Leviathans found by the last full search, reused between searches that run every 3
        /// seconds; only their distances are recomputed each scan.
        /// </summary>
        private readonly List<AlertSighting> loadedLeviathans = new List<AlertSighting>();
        /// <summary>
        /// Binds every alert preference to the BepInEx config; Awake calls this first because
        /// CurrentAlertSettings and the HTTP feeds read these entries.
        /// </summary>
        private void ConfigureAlerts() {
            alertEnabled = Config.Bind("Alerts", "Enabled", true, "Detect rare live encounters and raids.");
            alertAnimals = Config.Bind("Alerts", "StarredAnimals", true, "Notify for animals meeting the star threshold.");
            alertStars = Config.Bind("Alerts", "MinimumStars", 2, "1 or 2 visible stars. Two stars is internal game level 3.");
            alertRadius = Config.Bind("Alerts", "RadiusMeters", 200, "Horizontal creature alert radius, 25 to 400 m; loaded objects only.");
            alertSpecies = Config.Bind("Alerts", "AnimalSpecies", "all", "all or a supported animal prefab such as Boar, Wolf or Asksvin.");
            alertWildOnly = Config.Bind("Alerts", "WildOnly", true, "Exclude tamed animals from starred-animal alerts.");
            alertRaids = Config.Bind("Alerts", "Raids", true, "Notify when you are inside an active random raid's event area.");
            alertSerpents = Config.Bind("Alerts", "Serpents", true, "Notify for loaded sea serpents.");
            alertLeviathans = Config.Bind("Alerts", "Leviathans", true, "Notify for loaded leviathans that have not left.");
            alertMinibosses = Config.Bind("Alerts", "Minibosses", true, "Notify for Brenna, Geirrhafa and the Hildir tower minibosses.");
            alertInGame = Config.Bind("Alerts", "InGameMessages", true, "Show native center-screen encounter messages even with the map closed.");
        }
        /// <summary>
        /// Builds a settings snapshot from config and clamps values edited by hand: MinimumStars 5
        /// becomes 2, RadiusMeters 10 becomes 25, and a species missing from AlertSettings.Species
        /// (or null) becomes "all".
        /// </summary>
        private AlertSettings CurrentAlertSettings() {
            return new AlertSettings {
                enabled = alertEnabled.Value,
                animals = alertAnimals.Value,
                raids = alertRaids.Value,
                serpents = alertSerpents.Value,
                leviathans = alertLeviathans.Value,
                minibosses = alertMinibosses.Value,
                inGame = alertInGame.Value,
                wildOnly = alertWildOnly.Value,
                minimumStars = Math.Max(1, Math.Min(2, alertStars.Value)),
                radius = Math.Max(25, Math.Min(400, alertRadius.Value)),
                species = AlertSettings.Species.Contains(alertSpecies.Value ?? "") ? alertSpecies.Value : "all"
            };
        }
        /// <summary>
        /// Hand-built JSON; only species is free text, so it alone passes through Q for escaping,
        /// while the numbers are ints and print without culture formatting.
        /// </summary>
        private static string AlertSettingsJson(AlertSettings s) {
            return "{\"enabled\":" + Bool(s.enabled) + ",\"animals\":" + Bool(s.animals) + ",\"raids\":" + Bool(s.raids) + ",\"serpents\":" + Bool(s.serpents) + ",\"leviathans\":" + Bool(s.leviathans) + ",\"minibosses\":" + Bool(s.minibosses) + ",\"inGame\":" + Bool(s.inGame) + ",\"wildOnly\":" + Bool(s.wildOnly) + ",\"minimumStars\":" + s.minimumStars + ",\"radius\":" + s.radius + ",\"species\":" + Q(s.species) + "}";
        }
        private static string Bool(bool value) {
            return value ? "true" : "false";
        }
        /// <summary>
        /// Strips anything between angle brackets and every character U+0000 to U+001F, then trims;
        /// for example "&lt;color=red&gt;Wolf&lt;/color&gt;\n" becomes "Wolf", and null becomes "".
        /// </summary>
        private static string AlertText(string text) {
            return Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", ""), "[\\x00-\\x1f]", "").Trim();
        }
        /// <summary>
        /// Resets all alert state for a new world or character. Queued settings requests are not
        /// applied: each is drained and marked with an error, and because lastRequest keeps only
        /// the last drained id, a client polling for that id sees the failure. The revision bump
        /// and publish make clients refetch the emptied feed.
        /// </summary>
        private void ClearAlerts() {
            rareDetector.Clear();
            alertHistory.Clear();
            loadedLeviathans.Clear();
            observedRaid = null;
            observedRaidTime = 0;
            alertRaidJson = "null";
            alertError = "";
            alertPlayerId = "";
            pendingHudAlert = null;
            pendingHudCount = 0;
            nextHudAlert = 0;
            nextLeviathanScan = 0;
            alertRevision++;
            Tuple<string, string> drained;
            while (alertSettingsQueue.TryDequeue(out drained)) {
                alertLastRequest = drained.Item1;
                alertSettingsError = "The active world or character changed. Save again.";
            }
            PublishAlerts();
        }
        /// <summary>
        /// Rebuilds the whole alerts feed in one string; settings are read fresh from config each
        /// time, so a saved change appears even if no scan has run since.
        /// </summary>
        private void PublishAlerts() {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            alertData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"playerId\":" + Q(alertPlayerId) + ",\"capturedAt\":" + now + ",\"revision\":" + alertRevision + ",\"settings\":" + AlertSettingsJson(CurrentAlertSettings()) + ",\"lastRequest\":" + Q(alertLastRequest) + ",\"settingsError\":" + Q(alertSettingsError) + ",\"error\":" + Q(alertError) + ",\"raid\":" + alertRaidJson + ",\"events\":[" + string.Join(",", alertHistory.Select(p => p.Item2)) + "]}");
        }
        /// <summary>
        /// Runs on a request thread and returns false only when the path is not this endpoint, so
        /// Respond tries the next handler. Checks run in order: method, origin and token, content
        /// type, size, request id, queue room. A passing request is only queued and answered 202;
        /// its outcome appears later in the alerts feed as lastRequest and settingsError.
        /// </summary>
        private bool RespondAlertSettings(HttpListenerContext c, string origin, string localOrigin) {
            if (c.Request.Url.AbsolutePath != "/api/alerts/settings") return false;
            if (c.Request.HttpMethod != "POST") { JsonReply(c, 405, "{\"error\":\"Use POST to save alert preferences.\"}"); return true; }
            // The token must equal pinToken, which clients read from /api/state as pinWriteToken.
            // A request with no Origin header fails here too, because none of the allowed origins
            // is null.
            if (!AllowedMapOrigin(origin, localOrigin) || c.Request.Headers["X-Wayfinder-Token"] != pinToken) { JsonReply(c, 403, "{\"error\":\"Reconnect the authorized Wayfinder map.\"}"); return true; }
            if (!(c.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { JsonReply(c, 415, "{\"error\":\"JSON preferences required.\"}"); return true; }
            // HttpListener reports -1 when the length is unknown, so requests without a
            // Content-Length are refused by the lower bound.
            if (c.Request.ContentLength64 < 1 || c.Request.ContentLength64 > 8192) { JsonReply(c, 413, "{\"error\":\"Preferences must be 1 byte to 8 KB.\"}"); return true; }
            Guid id;
            if (!Guid.TryParse(c.Request.Headers["X-Wayfinder-Request"], out id)) { JsonReply(c, 400, "{\"error\":\"Request ID required.\"}"); return true; }
            if (alertSettingsQueue.Count >= 4) { JsonReply(c, 429, "{\"error\":\"Preferences queue is busy.\"}"); return true; }
            string body;
            // The decoder throws on invalid UTF-8, and the exception reaches Respond's catch,
            // which answers 500 instead of queuing garbled text.
            using (var reader = new StreamReader(c.Request.InputStream, new UTF8Encoding(false, true))) body = reader.ReadToEnd();
            alertSettingsQueue.Enqueue(Tuple.Create(id.ToString("N"), body));
            JsonReply(c, 202, "{\"id\":" + Q(id.ToString("N")) + ",\"status\":\"queued\"}");
            return true;
        }
        /// <summary>
        /// Runs on the main thread each Update. It first detects a character switch by player id,
        /// then applies at most one queued request. The request must name the current protocol,
        /// world, seed and player, and pass s.Valid(), before anything is stored. Every outcome,
        /// success or failure, bumps the revision and republishes so the client can match its
        /// request id.
        /// </summary>
        private void ProcessAlertSettings(Component player) {
            string playerId = Convert.ToString(Call(player, "GetPlayerID"), CultureInfo.InvariantCulture);
            // ClearAlerts empties the queue before the dequeue below, so requests made for the
            // previous character are answered with an error instead of being applied.
            if (alertPlayerId != playerId) { ClearAlerts(); alertPlayerId = playerId; }
            Tuple<string, string> request;
            if (!alertSettingsQueue.TryDequeue(out request)) return;
            alertLastRequest = request.Item1;
            alertSettingsError = "";
            try {
                var p = UnityEngine.JsonUtility.FromJson<AlertSettingsRequest>(request.Item2);
                var s = p == null ? null : p.settings;
                // An empty player id or "0" means no usable character, so the request is refused
                // even if the body echoes that same value.
                if (p == null || p.protocol != 1 || p.worldId != worldId || p.seed != seedName || p.playerId != playerId || string.IsNullOrEmpty(playerId) || playerId == "0") throw new InvalidOperationException("The active world or character changed. Save again.");
                // Nothing is written unless s.Valid() passes, so a rejected request leaves every
                // setting as it was.
                if (s == null || !s.Valid()) throw new InvalidOperationException("Choose 1–2 stars, 25–400 m, and a supported species. Nothing was saved.");
                // Stores into the bound config entries; CurrentAlertSettings reads them back,
                // clamped, on every later use.
                alertEnabled.Value = s.enabled; alertAnimals.Value = s.animals; alertRaids.Value = s.raids; alertSerpents.Value = s.serpents; alertLeviathans.Value = s.leviathans; alertMinibosses.Value = s.minibosses; alertInGame.Value = s.inGame; alertWildOnly.Value = s.wildOnly; alertStars.Value = s.minimumStars; alertRadius.Value = s.radius; alertSpecies.Value = s.species;
                // Turning alerts or in-game messages off drops any message still waiting, so it
                // cannot appear after the change.
                if (!s.enabled || !s.inGame) { pendingHudAlert = null; pendingHudCount = 0; }
                // Zeroing the timer makes the next Update rescan creatures straight away under the
                // new settings.
                nextEntityScan = 0;
            } catch (Exception ex) { alertSettingsError = ex.GetBaseException().Message; }
            alertRevision++;
            PublishAlerts();
        }
        /// <summary>
        /// Prefers the network object id, from GetZDOID or the m_nview ZDO's m_uid. An id whose ID
        /// part is 0 counts as none, and the fallback "loaded:&lt;instance id&gt;" only holds while
        /// that Unity object exists.
        /// </summary>
        private string StableCreatureId(Component character) {
            object uid = Call(character, "GetZDOID") ?? Read(Call(Read(character, "m_nview"), "GetZDO"), "m_uid");
            if (uid != null && Convert.ToUInt32(Read(uid, "ID") ?? 0u) != 0) return Convert.ToString(uid, CultureInfo.InvariantCulture);
            return "loaded:" + character.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns null for creatures that are not serpents, one of the four listed miniboss
        /// prefabs, or animals, so other creatures never become alert sightings. The title is the
        /// cleaned hover name; if that is empty or still an unlocalised "$" token, the table name
        /// is used, else the prefab with underscores as spaces. For example, Fenring_Cultist_Hildir
        /// with a "$" hover name becomes Geirrhafa.
        /// </summary>
        private AlertSighting CreatureSighting(Component c, string prefab, string name, bool animal, bool tamed, int level, float distance) {
            string kind = prefab == "Serpent" ? "serpent" : new[] { "Skeleton_Hildir", "Fenring_Cultist_Hildir", "GoblinBruteBros", "GoblinShamanBros" }.Contains(prefab) ? "miniboss" : animal ? "animal" : "";
            if (kind.Length == 0) return null;
            var names = new Dictionary<string, string> { ["Skeleton_Hildir"] = "Brenna", ["Fenring_Cultist_Hildir"] = "Geirrhafa", ["GoblinBruteBros"] = "Thungr", ["GoblinShamanBros"] = "Zil" };
            string title = AlertText(name);
            if (title.Length == 0 || title.StartsWith("$")) title = names.TryGetValue(prefab, out var known) ? known : prefab.Replace('_', ' ');
            Vector3 p = c.transform.position;
            return new AlertSighting { Id = StableCreatureId(c), Kind = kind, Prefab = prefab, Name = title, X = p.x, Y = p.y, Z = p.z, Distance = distance, Tamed = tamed, Level = level };
        }
        /// <summary>
        /// Runs once per creature scan, after CaptureVisibility has added boat and watch sightings
        /// to the same list. It adds the raid and leviathan sightings, lets the detector pick fresh
        /// ones, records them as events, then decides whether a centre-screen message is due.
        /// alertError and alertRaidJson are rebuilt from scratch on each call.
        /// </summary>
        private void CaptureRareAlerts(Component player, List<AlertSighting> sightings) {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            AlertSettings settings = CurrentAlertSettings();
            alertError = "";
            alertRaidJson = "null";
            try {
                object manager = Read(GameType("RandEventSystem"), "instance");
                object r = Call(manager, "GetCurrentRandomEvent");
                // Call returns null for a null target, so a missing manager also leaves r null and
                // takes the branch that forgets the previous raid.
                if (manager == null) alertError = "Raid event feed is unavailable.";
                if (r != null) {
                    float raidTime = Convert.ToSingle(Read(r, "m_time") ?? 0f);
                    // A different event object, or the same object whose m_time fell more than
                    // half a second, counts as a new raid. For example, m_time going from 120 to 3
                    // starts a new sequence number, while 120 to 121 keeps the same raid id, so
                    // the detector does not report it twice.
                    if (r != observedRaid || raidTime < observedRaidTime - 0.5f) raidSequence++;
                    observedRaid = r;
                    observedRaidTime = raidTime;
                    // Matches the overload by its exact parameter types (the event's runtime type
                    // and Vector3), including static and non-public methods; without it the raid
                    // check cannot run and the throw reports that in alertError.
                    MethodInfo area = manager.GetType().GetMethod("IsInsideRandomEventArea", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { r.GetType(), typeof(Vector3) }, null);
                    if (area == null) throw new MissingMethodException("Raid area query unavailable.");
                    // The player counts as inside only if this event is also the active one and
                    // the area query returns true; the pattern match treats a non-bool result as
                    // outside.
                    bool inside = Call(manager, "GetActiveEvent") == r && area.Invoke(manager, new object[] { r, player.transform.position }) is bool insideArea && insideArea;
                    if (inside) {
                        if (Read(r, "m_pos") is Vector3 p) {
                            string prefab = AlertText(Convert.ToString(Read(r, "m_name")));
                            string title = AlertText(Convert.ToString(Read(r, "m_startMessage")));
                            if (title.Length == 0 || title.StartsWith("$")) title = "Raid: " + prefab.Replace('_', ' ');
                            Vector3 origin = player.transform.position;
                            // Distance is horizontal only (x and z), like every distance check in
                            // this scan.
                            sightings.Add(new AlertSighting { Id = "raid:" + raidSequence, Kind = "raid", Prefab = prefab, Name = title, X = p.x, Y = p.y, Z = p.z, Distance = (float)Math.Sqrt((origin.x - p.x) * (origin.x - p.x) + (origin.z - p.z) * (origin.z - p.z)) });
                            alertRaidJson = "{\"name\":" + Q(title) + ",\"x\":" + N(p.x) + ",\"z\":" + N(p.z) + "}";
                        }
                    }
                } else { observedRaid = null; observedRaidTime = 0; }
            } catch (Exception ex) { alertError = "Raid scan unavailable: " + ex.GetBaseException().Message; }

            try {
                // FindObjectsByType runs at most every 3 seconds. Objects that are inactive or
                // whose m_left is true are dropped, and between searches the cached sightings are
                // reused.
                if (Time.unscaledTime >= nextLeviathanScan) {
                    loadedLeviathans.Clear();
                    nextLeviathanScan = Time.unscaledTime + 3f;
                    Type type = GameType("Leviathan");
                    if (type != null) foreach (var obj in UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None)) {
                        var c = obj as Component;
                        if (!c || !c.gameObject.activeInHierarchy) continue;
                        object left = Read(c, "m_left");
                        if (left is bool && (bool)left) continue;
                        Vector3 p = c.transform.position;
                        loadedLeviathans.Add(new AlertSighting { Id = "leviathan:" + StableCreatureId(c), Kind = "leviathan", Name = "Leviathan", Prefab = "Leviathan", X = p.x, Y = p.y, Z = p.z });
                    }
                }
                Vector3 origin = player.transform.position;
                foreach (var item in loadedLeviathans) {
                    // The distance is written into the cached objects themselves, and only those
                    // within EntityRadius (400 m) are passed on; the configured radius is applied
                    // later.
                    item.Distance = (float)Math.Sqrt((origin.x - item.X) * (origin.x - item.X) + (origin.z - item.Z) * (origin.z - item.Z));
                    if (item.Distance <= EntityRadius) sightings.Add(item);
                }
            } catch (Exception ex) { alertError += " Leviathan scan unavailable: " + ex.GetBaseException().Message; }
            // Creature-scan failures are repeated in the alert feed so the map can show why alerts
            // may be incomplete.
            if (entityError.Length > 0) alertError += " " + entityError;

            var fresh = rareDetector.Observe(sightings, settings, now);
            foreach (var s in fresh) {
                // Visible stars are level minus one: game level 3 shows as "2★ Boar", and level 1
                // shows 0 stars.
                string title = s.Kind == "animal" ? Math.Max(0, s.Level - 1) + "★ " + s.Name : s.Name;
                // The pre-increment makes the first event id of a session end in ":1"; createdAt
                // is the same scan time for every event in a batch.
                string json = "{\"id\":" + Q(alertSession + ":" + ++alertSequence) + ",\"kind\":" + Q(s.Kind) + ",\"title\":" + Q(title) + ",\"prefab\":" + Q(s.Prefab) + ",\"createdAt\":" + now + ",\"x\":" + N(s.X) + ",\"y\":" + N(s.Y) + ",\"z\":" + N(s.Z) + ",\"distance\":" + N(s.Distance) + ",\"stars\":" + Math.Max(0, s.Level - 1) + "}";
                // Inserting at the front keeps the list newest-first, so trimming past 40 drops
                // the oldest events.
                alertHistory.Insert(0, Tuple.Create(now, json));
            }
            if (alertHistory.Count > 40) alertHistory.RemoveRange(40, alertHistory.Count - 40);
            // Only the first fresh sighting is kept for display, but the count grows across scans
            // until a message is shown. Raid, watch and boat sightings zero the throttle so they
            // appear on this scan.
            if (settings.enabled && settings.inGame && fresh.Count > 0) {
                pendingHudAlert = fresh[0];
                pendingHudCount += fresh.Count;
                pendingHudAt = now;
                if (fresh[0].Kind == "raid" || fresh[0].Kind == "watch" || fresh[0].Kind == "boat") nextHudAlert = 0;
            }
            // When the 8-second throttle has passed, the pending sighting is looked up again in
            // this scan by kind and id. If it is gone or, for creature kinds, now beyond the
            // configured radius, nothing is shown; the pending state is cleared either way.
            if (pendingHudAlert != null && Time.unscaledTime >= nextHudAlert) {
                var current = sightings.FirstOrDefault(s => s.Kind == pendingHudAlert.Kind && s.Id == pendingHudAlert.Id);
                if (current != null && (current.Kind == "raid" || current.Kind == "watch" || current.Kind == "boat" || current.Distance <= settings.radius)) {
                    // Sightings more than 12 seconds old are dropped, and the settings are checked
                    // again in case they changed while the message waited.
                    if (now - pendingHudAt < 12000 && settings.enabled && settings.inGame) {
                        string title = current.Kind == "animal" ? Math.Max(0, current.Level - 1) + "★ " + current.Name : current.Name;
                        // For example, "2★ Boar nearby · 143 m (+2 more in Wayfinder)"; raid
                        // messages leave out the distance.
                        string msg = title + (current.Kind == "raid" ? "" : " nearby · " + Math.Round(current.Distance) + " m");
                        if (pendingHudCount > 1) msg += " (+" + (pendingHudCount - 1) + " more in Wayfinder)";
                        try {
                            // Picks the game's message method by shape (named Message, five
                            // parameters, an enum first) and passes the enum member named Center,
                            // the text, 0, null and false.
                            MethodInfo hudMessage = player.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).FirstOrDefault(m => m.Name == "Message" && m.GetParameters().Length == 5 && m.GetParameters()[0].ParameterType.IsEnum);
                            if (hudMessage == null) throw new MissingMethodException("Player.Message");
                            var signature = hudMessage.GetParameters();
                            hudMessage.Invoke(player, new object[] { Enum.Parse(signature[0].ParameterType, "Center"), "Wayfinder: " + msg, 0, null, false });
                        } catch (Exception ex) { alertError += " In-game message unavailable: " + ex.GetBaseException().Message; }
                    }
                }
                // Cleared whether or not a message was shown, and the next one waits at least 8
                // seconds unless a raid, watch or boat sighting zeroes the timer.
                pendingHudAlert = null;
                pendingHudCount = 0;
                nextHudAlert = Time.unscaledTime + 8f;
            }
            // The revision changes on every scan, so clients refetch the feed each second even
            // when no event is new.
            alertRevision++;
            PublishAlerts();
        }
        private ConfigEntry<bool> boatHudEnabled;
        private ConfigEntry<bool> boatDamageAlerts;
        private readonly BoatDamageDetector boatDamageDetector = new BoatDamageDetector();
        private int boatNoticeSequence;
        private GUIStyle boatHudStyle;
        /// <summary>
        /// Matched case-insensitively against the part of a prefab before its first underscore, so
        /// a prefab named Boar_x counts through Boar.
        /// </summary>
        private static readonly HashSet<string> AnimalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Boar", "Deer", "Wolf", "Lox", "Hare", "Hen", "Chicken", "Asksvin", "Bjorn", "Bear", "Seal" };
        private void ConfigureBoats() {
            boatHudEnabled = Config.Bind("Boats", "HullDisplay", true, "Show a hull indicator below the minimap for the boat aboard or the tracked boat.");
            boatDamageAlerts = Config.Bind("Boats", "DamageAlerts", true, "Notify for fresh damage and low hull on the boat aboard or tracked, honoring the Alerts master switch.");
        }
        /// <summary>
        /// Known boat prefabs get display names; any other prefab falls back to its name with
        /// underscores turned into spaces, cut to 100 characters.
        /// </summary>
        private string BoatName(string prefab) {
            var names = new Dictionary<string, string> { ["Raft"] = "Raft", ["Karve"] = "Karve", ["VikingShip"] = "Longship", ["VikingShip_Ashlands"] = "Drakkar" };
            return names.TryGetValue(prefab, out string n) ? n : VisibilityName("", prefab);
        }
        /// <summary>
        /// Records every active boat within 400 m (160000 is 400 squared) and inside the world,
        /// stopping after 128. Hull health comes from WearNTear only when the network view is
        /// valid, otherwise -1 for unknown. The damage detector sees every boat, but it may only
        /// raise notices for the boat aboard or tracked, and only while damage alerts and the
        /// alerts master switch are both on. A notice becomes a boat sighting with a new sequence
        /// id, so each notice is fresh.
        /// </summary>
        private void ScanBoats(Component player, List<AlertSighting> alerts) {
            Type shipType = GameType("Ship");
            if (shipType == null) return;
            Component local = Call(shipType, "GetLocalShip") as Component;
            Vector3 origin = player.transform.position;
            int count = 0;
            foreach (var obj in UnityEngine.Object.FindObjectsByType(shipType, FindObjectsSortMode.None)) {
                Component boat = obj as Component;
                if (!boat || !boat.gameObject.activeInHierarchy) continue;
                Vector3 p = boat.transform.position;
                float dx = p.x - origin.x, dz = p.z - origin.z;
                if (!VisibilityBook.InWorld(p.x, p.z) || dx * dx + dz * dz > 160000f) continue;
                if (++count > 128) {
                    visibilityError += " Boat scan limited to 128 loaded boats.";
                    break;
                }
                string id = ObservationId(boat), prefab = boat.gameObject.name.Replace("(Clone)", "");
                float health = -1;
                object wear = ComponentOf(boat, "WearNTear");
                if (wear != null && Call(NetworkView(boat), "IsValid") is bool b && b) health = Fraction(Call(wear, "GetHealthPercentage"));
                // The object casts compare references directly instead of using Unity's overloaded
                // equality; aboard means this is the ship GetLocalShip returned.
                bool aboard = (object)local == (object)boat, tracked = aboard || id == observationBook.TrackedBoatId;
                BoatDamageReading reading = boatDamageDetector.Observe(id, health, UtcNow(), tracked && boatDamageAlerts.Value && CurrentAlertSettings().enabled);
                float speed = Convert.ToSingle(Call(boat, "GetSpeed") ?? 0f), heading = boat.transform.eulerAngles.y;
                // Non-finite speed or heading values become 0 so the record holds plain numbers.
                if (float.IsNaN(speed) || float.IsInfinity(speed)) speed = 0;
                if (float.IsNaN(heading) || float.IsInfinity(heading)) heading = 0;
                var loaded = new Observation { id = id, kind = "boat", prefab = prefab, name = BoatName(prefab), x = p.x, y = p.y, z = p.z, health = health, heading = heading, speed = speed, aboard = aboard, damageAt = reading.DamageAt, damageDrop = reading.Drop };
                observationBook.Observe(loaded, UtcNow());
                if (reading.Notice != null) alerts.Add(new AlertSighting { Id = "boat:" + ++boatNoticeSequence, Kind = "boat", Name = loaded.name + " · " + reading.Notice, Prefab = prefab, X = p.x, Y = p.y, Z = p.z, Distance = (float)Math.Sqrt(dx * dx + dz * dz) });
                // ScanSailing runs just before this and replaces sailingState, so the aboard
                // boat's id has to be set here, after it.
                if (aboard) sailingState.boatId = id;
            }
        }
        /// <summary>
        /// Unity calls this during GUI events. It returns early unless the hull display is on, a
        /// world and local player exist, the menu is closed and the HUD is shown. The boat is the
        /// one aboard if ScanBoats set its id, else the tracked one; any failure is swallowed so
        /// drawing errors cannot spread.
        /// </summary>
        private void OnGUI() {
            if (boatHudEnabled == null || !boatHudEnabled.Value || observationBook == null || string.IsNullOrEmpty(worldId) || !(Read(playerType, "m_localPlayer") as Component)) return;
            try {
                if (Call(Read(GameType("Menu"), "instance"), "IsVisible") is bool bMenu && bMenu) return;
                if (Read(Read(GameType("Hud"), "instance"), "m_userHidden") is bool bHidden && bHidden) return;
                string tracked = sailingState.boat && sailingState.boatId.Length > 0 ? sailingState.boatId : observationBook.TrackedBoatId;
                Observation boat;
                // A null tracked id is looked up as "", which never matches, so nothing is drawn
                // when no boat is chosen.
                if (!observationBook.Records.TryGetValue(tracked ?? "", out boat) || boat.removed) return;
                // A reading counts as current only if it came from a loaded boat seen within the
                // last 6 seconds; otherwise the panel shows last-seen values.
                bool current = boat.source == "loaded" && UtcNow() - boat.lastSeen <= 6000;
                // On a 1920 by 1080 screen this gives a 255 px wide panel at x 1647 and y 250;
                // narrower screens shrink the width to leave a 24 px margin.
                float width = Math.Min(255, Screen.width - 24), x = Screen.width - width - 18, y = Math.Min(250, Screen.height - 100);
                // GUI.color is shared IMGUI state, so it is restored in finally to keep later GUI
                // drawing from inheriting the panel colours.
                Color saved = GUI.color;
                try {
                    GUI.color = new Color(0.04f, 0.1f, 0.12f, .9f); GUI.DrawTexture(new Rect(x, y, width, 64), Texture2D.whiteTexture);
                    // Created lazily because GUI.skin can only be used inside OnGUI; it is then
                    // reused on later calls.
                    if (boatHudStyle == null) { boatHudStyle = new GUIStyle(GUI.skin.label); boatHudStyle.fontSize = 14; boatHudStyle.wordWrap = false; }
                    GUI.color = Color.white;
                    GUI.Label(new Rect(x + 10, y + 5, width - 20, 22), boat.name + " · " + (sailingState.boat && sailingState.boatId == tracked && current ? "Aboard" : "Tracked"), boatHudStyle);
                    // Current readings show "Hull 72%", with " · -8%" added for damage recorded in
                    // the last 8 seconds; stale ones show "Last seen · hull 72%" or "unknown".
                    string health = !current ? "Last seen · hull " + (boat.health >= 0 ? Math.Round(boat.health * 100) + "%" : "unknown") : boat.health < 0 ? "Hull reading unavailable" : "Hull " + Math.Round(boat.health * 100) + "%" + (UtcNow() - boat.damageAt <= 8000 && boat.damageDrop > 0 ? " · -" + Math.Round(boat.damageDrop * 100) + "%" : "");
                    GUI.Label(new Rect(x + 10, y + 25, width - 20, 22), health, boatHudStyle);
                    GUI.color = new Color(.2f, .27f, .28f); GUI.DrawTexture(new Rect(x + 10, y + 51, width - 20, 5), Texture2D.whiteTexture);
                    // The bar fills in proportion to health: 0.5 on a 255 px panel fills 117.5 px.
                    // It uses a grey tone when stale and changes colour at 30% and again at 15%.
                    if (boat.health >= 0) { GUI.color = !current ? new Color(.5f, .55f, .55f) : boat.health <= .15f ? new Color(.95f, .3f, .24f) : boat.health <= .3f ? new Color(.95f, .66f, .25f) : new Color(.5f, .8f, .6f); GUI.DrawTexture(new Rect(x + 10, y + 51, (width - 20) * boat.health, 5), Texture2D.whiteTexture); }
                } finally { GUI.color = saved; }
            } catch { }
        }
        /// <summary>
        /// fishingError and fishingTruncated are reset at each scan and published in the visibility
        /// snapshot.
        /// </summary>
        private string fishingError = "";
        private bool fishingTruncated;
        /// <summary>
        /// Uses the game's Fish.Instances list when present, else searches loaded objects. It takes
        /// at most 4097 entries so it can flag more than 4096 without walking them all. It keeps
        /// valid, in-world fish within 400 m measured in three dimensions, unlike the horizontal
        /// checks elsewhere, and records the nearest 256.
        /// </summary>
        private void ScanFishing(Component player) {
            fishingError = "";
            fishingTruncated = false;
            Type fishType = GameType("Fish");
            if (fishType == null) { fishingError = "Fish API unavailable."; return; }
            System.Collections.IEnumerable instances = Read(fishType, "Instances") as System.Collections.IEnumerable;
            Vector3 origin = player.transform.position;
            var raw = (instances ?? UnityEngine.Object.FindObjectsByType(fishType, FindObjectsSortMode.None)).Cast<object>().OfType<Component>();
            var bounded = raw.Take(4097).ToArray();
            fishingTruncated = bounded.Length > 4096;
            var nearby = bounded.Take(4096)
                .Where(f => f && f.gameObject.activeInHierarchy && Call(NetworkView(f), "IsValid") is bool valid && valid)
                .Select(f => new { fish = f, pos = f.transform.position })
                .Where(f => VisibilityBook.InWorld(f.pos.x, f.pos.z) && !float.IsNaN(f.pos.y) && !float.IsInfinity(f.pos.y))
                .Select(f => new { f.fish, f.pos, d = (f.pos.x - origin.x) * (f.pos.x - origin.x) + (f.pos.y - origin.y) * (f.pos.y - origin.y) + (f.pos.z - origin.z) * (f.pos.z - origin.z) })
                .Where(f => f.d <= 160000f)
                .OrderBy(f => f.d)
                .ToArray();
            if (nearby.Length > 256) fishingTruncated = true;
            foreach (var found in nearby.Take(256)) {
                var fish = found.fish;
                string prefab = fish.gameObject.name.Replace("(Clone)", "");
                int quality = Convert.ToInt32(Read(Read(Read(fish, "m_itemDrop"), "m_itemData"), "m_quality") ?? 0);
                // Quality outside 1 to 5, including a missing value read as 0, is stored as 0.
                if (quality < 1 || quality > 5) quality = 0;
                var loaded = new Observation { id = ObservationId(fish), kind = "fish", prefab = prefab, name = VisibilityName(Convert.ToString(Call(fish, "GetHoverName") ?? Read(fish, "m_name")), prefab), x = found.pos.x, y = found.pos.y, z = found.pos.z, quality = quality, state = Call(fish, "IsOutOfWater") is bool o && o ? "out of water" : "observed" };
                observationBook.Observe(loaded, UtcNow());
            }
            // Keeps only the 800 most recently seen fish records, removing older ones and marking
            // the book dirty so the pruning is saved.
            string[] stale = observationBook.Records.Values.Where(r => r.kind == "fish").OrderByDescending(r => r.lastSeen).Skip(800).Select(r => r.id).ToArray();
            foreach (string id in stale) observationBook.Records.Remove(id);
            if (stale.Length > 0) observationBook.Dirty = true;
        }
        /// <summary>
        /// Returns a fragment that begins with a comma so Publish can splice it into the state
        /// object; the write token given out here is what every POST handler requires, and the
        /// player id is empty while disconnected.
        /// </summary>
        private string PinCapabilities(bool connected) {
            string playerId = connected ? Convert.ToString(Call(Read(playerType, "m_localPlayer"), "GetPlayerID"), CultureInfo.InvariantCulture) : "";
            return ",\"playerId\":" + Q(playerId) + ",\"pinImportSupport\":true,\"pinImportMax\":" + PinLimit + ",\"pinWriteToken\":" + Q(pinToken) + ",\"resourceSupport\":true,\"resourceVersion\":" + Q(worldId + ":" + resourceRevision) + ",\"resourceError\":" + Q(resourceError);
        }
        /// <summary>
        /// Sets the length before writing the body; closing the response is left to Respond's
        /// finally block.
        /// </summary>
        private static void JsonReply(HttpListenerContext c, int status, string json) {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            byte[] b = Encoding.UTF8.GetBytes(json);
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        }
        /// <summary>
        /// Handles two routes: a GET on /api/pins/jobs/&lt;id&gt; polls a job's result, and a POST
        /// on /api/pins/import queues a batch after the same checks as the settings endpoint, with
        /// a 256 KB limit. A request id reused with an identical body gets the existing result; a
        /// reused id with a different body gets 409. Any other path returns false.
        /// </summary>
        private bool RespondPinImport(HttpListenerContext c, string origin, string localOrigin) {
            string path = c.Request.Url.AbsolutePath;
            if (path.StartsWith("/api/pins/jobs/", StringComparison.Ordinal) && c.Request.HttpMethod == "GET") {
                // Job ids are stored in the 32-digit "N" GUID form, so the polling path must use
                // that form to be found.
                string id = path.Substring("/api/pins/jobs/".Length);
                if (pinJobs.TryGetValue(id, out PinJob existing)) JsonReply(c, 200, existing.Result);
                else JsonReply(c, 404, "{\"status\":\"missing\",\"error\":\"Import job not found.\"}");
                return true;
            }
            if (path != "/api/pins/import") return false;
            if (c.Request.HttpMethod != "POST") { JsonReply(c, 405, "{\"error\":\"Use POST to import pins.\"}"); return true; }
            if (!AllowedMapOrigin(origin, localOrigin) || c.Request.Headers["X-Wayfinder-Token"] != pinToken) { JsonReply(c, 403, "{\"error\":\"Reconnect the authorized Wayfinder map before importing.\"}"); return true; }
            if (!(c.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { JsonReply(c, 415, "{\"error\":\"A JSON pin batch is required.\"}"); return true; }
            if (c.Request.ContentLength64 < 1 || c.Request.ContentLength64 > 256 * 1024) { JsonReply(c, 413, "{\"error\":\"Pin batch must be between 1 byte and 256 KB.\"}"); return true; }
            Guid requestId;
            if (!Guid.TryParse(c.Request.Headers["X-Wayfinder-Request"], out requestId)) { JsonReply(c, 400, "{\"error\":\"A unique import request ID is required.\"}"); return true; }
            string body;
            using (var reader = new StreamReader(c.Request.InputStream, new UTF8Encoding(false, true))) body = reader.ReadToEnd();
            string jobId = requestId.ToString("N");
            if (pinJobs.TryGetValue(jobId, out PinJob job)) {
                if (job.Body != body) JsonReply(c, 409, "{\"error\":\"Request ID was reused for a different batch.\"}");
                else JsonReply(c, 202, job.Result);
                return true;
            }
            if (pinQueue.Count >= 4) { JsonReply(c, 429, "{\"error\":\"Another pin import is queued. Try again shortly.\"}"); return true; }
            // With 32 jobs stored, up to 16 finished ones are dropped; dictionary enumeration
            // order is unspecified, so these are not necessarily the oldest.
            if (pinJobs.Count >= 32) foreach (var old in pinJobs.Where(p => !p.Value.Result.Contains("\"queued\"")).Take(16).Select(p => p.Key).ToArray()) pinJobs.TryRemove(old, out _);
            PinJob next = new PinJob { Id = jobId, Body = body, Result = "{\"id\":" + Q(jobId) + ",\"status\":\"queued\"}" };
            // TryAdd lets only one of two simultaneous requests with the same id enqueue the job;
            // both then reply with the stored entry.
            if (pinJobs.TryAdd(jobId, next)) pinQueue.Enqueue(next);
            JsonReply(c, 202, pinJobs[jobId].Result);
            return true;
        }
        /// <summary>
        /// Fails every queued import with zero counts and the given reason, so polling clients get
        /// a final answer instead of "queued".
        /// </summary>
        private void RejectPendingPins(string reason) {
            PinJob job;
            while (pinQueue.TryDequeue(out job)) FinishPins(job, "error", 0, 0, 0, reason);
        }
        /// <summary>
        /// Adds the five-character "[WF] " prefix to the name with tags removed and trimmed; a name
        /// that is only tags, such as "&lt;b&gt;&lt;/b&gt;", becomes just "[WF] ".
        /// </summary>
        private static string PinName(string name) { return "[WF] " + Regex.Replace(name ?? "", "<[^>]*>", "").Trim(); }
        /// <summary>
        /// Returns names of the game's pin-icon enum members, which ProcessPendingPins parses
        /// against AddPin's icon parameter; point, trader, dungeon and any other type share Icon3.
        /// </summary>
        private static string PinIcon(string type) {
            switch (type) { case "boss": case "miniboss": return "Boss"; case "base": return "Icon1"; case "portal": return "Icon4"; case "resource": return "Icon2"; default: return "Icon3"; }
        }
        /// <summary>
        /// Result is volatile, so a request thread polling the job sees the finished string once it
        /// is assigned.
        /// </summary>
        private void FinishPins(PinJob job, string status, int added, int skipped, int failed, string error = "") {
            job.Result = "{\"id\":" + Q(job.Id) + ",\"status\":" + Q(status) + ",\"added\":" + added + ",\"skipped\":" + skipped + ",\"failed\":" + failed + ",\"error\":" + Q(error) + "}";
        }
        /// <summary>
        /// Takes one queued import per Update on the main thread. The whole batch is validated
        /// before any pin is added, so one bad pin rejects all of them. Pins are then added one by
        /// one through reflection, counting added, skipped and failed, and the counts go into the
        /// job result.
        /// </summary>
        private void ProcessPendingPins(Component player) {
            PinJob job;
            if (!pinQueue.TryDequeue(out job)) return;
            int added = 0, skipped = 0, failed = 0;
            try {
                var batch = UnityEngine.JsonUtility.FromJson<PinImportRequest>(job.Body);
                string playerId = Convert.ToString(Call(player, "GetPlayerID"), CultureInfo.InvariantCulture);
                if (batch == null || batch.protocol != 1 || batch.worldId != worldId || batch.seed != seedName || batch.playerId != playerId || string.IsNullOrEmpty(playerId) || playerId == "0") throw new InvalidOperationException("The active world or character changed. Preview the pins again.");
                if (batch.pins == null || batch.pins.Length < 1 || batch.pins.Length > PinLimit) throw new InvalidOperationException("Choose between 1 and " + PinLimit + " pins per import.");
                var allowed = new HashSet<string> { "base", "portal", "resource", "boss", "point", "trader", "dungeon", "miniboss" };
                foreach (var p in batch.pins)
                    if (p == null || string.IsNullOrWhiteSpace(p.name) || p.name.Length > 100 || p.name.Any(char.IsControl) || !allowed.Contains(p.type ?? "") || p.position == null || p.position.Length != 2 || p.position.Any(v => double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > Extent) || p.position[0] * p.position[0] + p.position[1] * p.position[1] > 11000d * 11000d || PinName(p.name).Length <= 5) throw new InvalidOperationException("The batch contains an invalid pin. Nothing was imported.");
                object minimap = Read(GameType("Minimap"), "instance");
                var existing = Read(minimap, "m_pins") as System.Collections.IEnumerable;
                // A missing m_hasGenerated field is not treated as not ready; only an explicit
                // false is.
                if (minimap == null || existing == null || Read(minimap, "m_hasGenerated") is bool b && !b) throw new InvalidOperationException("Valheim's map is not ready. Enter a world and retry.");
                // Any overload whose first five parameters are Vector3, an enum, string, bool and
                // bool is accepted; extra parameters are filled with defaults further down.
                MethodInfo addPin = minimap.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).FirstOrDefault(m => { var ps = m.GetParameters(); return m.Name == "AddPin" && ps.Length >= 5 && ps[0].ParameterType == typeof(Vector3) && ps[1].ParameterType.IsEnum && ps[2].ParameterType == typeof(string) && ps[3].ParameterType == typeof(bool) && ps[4].ParameterType == typeof(bool); });
                if (addPin == null) throw new MissingMethodException("This game version has no supported AddPin method.");
                var seen = new Dictionary<Tuple<string, string, int, int>, List<Vector3>>();
                // Indexes a pin by (name, type, floored x, floored z), but only pins that are
                // saved and have a Vector3 position. The type is the enum member name, which
                // matches the icon names used for new pins. Existing pins are compared by their
                // full names, so only pins already carrying the "[WF] " prefix can match an
                // import.
                Action<object> remember = pin => { if (!(Read(pin, "m_save") is bool save && save) || !(Read(pin, "m_pos") is Vector3 pos)) return; string n = Convert.ToString(Read(pin, "m_name")), t = Convert.ToString(Read(pin, "m_type")); var k = Tuple.Create(n, t, (int)Math.Floor(pos.x), (int)Math.Floor(pos.z)); if (!seen.TryGetValue(k, out List<Vector3> l)) seen[k] = l = new List<Vector3>(); l.Add(pos); };
                var addPinParameters = addPin.GetParameters();
                // New pins are remembered as they are added, so a batch that repeats a pin skips
                // the second copy too.
                foreach (var o in existing) remember(o);
                foreach (var p in batch.pins) {
                    string name = PinName(p.name), icon = PinIcon(p.type);
                    object iconObject = Enum.Parse(addPinParameters[1].ParameterType, icon);
                    float x = (float)p.position[0], z = (float)p.position[1];
                    bool duplicate = false;
                    // Searches the 3 by 3 cells around the pin for a same-name, same-icon pin
                    // within 1 m. For example, a new pin at (100.4, 200.9) finds an existing one
                    // at (99.8, 200.5) in cell (99, 200): the squared distance 0.36 + 0.16 = 0.52
                    // is at most 1, so it is skipped.
                    for (int dx = -1; dx <= 1 && !duplicate; dx++) for (int dz = -1; dz <= 1 && !duplicate; dz++) if (seen.TryGetValue(Tuple.Create(name, icon, (int)Math.Floor(x) + dx, (int)Math.Floor(z) + dz), out List<Vector3> near)) duplicate = near.Any(pos => (pos.x - x) * (pos.x - x) + (pos.z - z) * (pos.z - z) <= 1);
                    if (duplicate) { skipped++; continue; }
                    try {
                        object[] args = new object[addPinParameters.Length];
                        // The position is placed at height 0, followed by the parsed icon and the
                        // prefixed name, then true and the pin's isChecked flag; remaining
                        // parameters get zero values for value types and null otherwise.
                        args[0] = new Vector3(x, 0, z); args[1] = iconObject; args[2] = name; args[3] = true; args[4] = p.isChecked;
                        for (int i = 5; i < args.Length; i++) args[i] = addPinParameters[i].ParameterType.IsValueType ? Activator.CreateInstance(addPinParameters[i].ParameterType) : null;
                        object pin = addPin.Invoke(minimap, args);
                        if (pin == null) throw new InvalidOperationException("Game refused a pin.");
                        remember(pin);
                        added++;
                    } catch (Exception ex) { failed++; Logger.LogWarning("Wayfinder pin could not be added: " + ex.GetBaseException().Message); }
                }
                // Map data is saved when anything was added or skipped; a batch where every pin
                // failed saves nothing.
                if (added > 0 || skipped > 0) Call(minimap, "SaveMapData");
                // Partial failure still ends as "done", with the failed count and a note in the
                // error field.
                FinishPins(job, "done", added, skipped, failed, failed > 0 ? "Some pins could not be added; the rest were imported." : "");
                Logger.LogInfo("Wayfinder pin import: " + added + " added, " + skipped + " duplicates skipped, " + failed + " failed.");
            } catch (Exception ex) { FinishPins(job, "error", added, skipped, failed, ex.GetBaseException().Message); }
        }
        /// <summary>
        /// Exact string match against the bridge's own page origin, the configured hosted origin
        /// and the two fixed map origins.
        /// </summary>
        private bool AllowedMapOrigin(string origin, string localOrigin) { return origin == localOrigin || origin == hostedOrigin || origin == PublicMapOrigin || origin == PlatformMapOrigin; }

        /// <summary>
        /// Used both to validate batches and, through PinCapabilities, to tell clients the batch
        /// limit.
        /// </summary>
        private const int PinLimit = 500;
        /// <summary>
        /// Reflection here includes non-public and static members, so private game fields and
        /// singletons can be read.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private HttpListener listener;
        private Thread server;
        private volatile bool running;
        /// <summary>
        /// Every snapshot array in this group is replaced whole and never changed in place, so a
        /// request thread that reads the reference always serves one complete version.
        /// </summary>
        private volatile byte[] state = Encoding.UTF8.GetBytes("{\"protocol\":1,\"connected\":false}");
        private volatile byte[] mapPng;
        private volatile byte[] poiData = Encoding.UTF8.GetBytes("{\"worldId\":\"\",\"seed\":\"\",\"locations\":[]}");
        private int poiCount;
        private int poiRevision;
        private float nextPoiScan;
        private string poiError = "";
        private string poiSignature = "";
        private volatile byte[] entityData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":\"\",\"seed\":\"\",\"entities\":[]}");
        private int entityCount;
        private int entityRevision;
        private float nextEntityScan;
        private string entityError = "";
        /// <summary>
        /// Matches the 160000 squared-distance checks and the "radius":400 field in the entity and
        /// resource feeds.
        /// </summary>
        private const float EntityRadius = 400f;
        private string hostedOrigin;
        private const string PublicMapOrigin = "https://wayfinder.example";
        private const string PlatformMapOrigin = "https://wayfinder-platform.example";
        /// <summary>
        /// generation is the ticket BuildMap checks; it is bumped on world change, leaving a world
        /// and destruction so a running build stops.
        /// </summary>
        private int port, generation, mapRevision;
        private float nextUpdate, progress;
        /// <summary>
        /// Half-width of the sampled square and radius of the world disc; it is also published as
        /// "extent" so clients can scale the map.
        /// </summary>
        private const float Extent = 10500f;
        private string worldId = "", worldName = "", seedName = "", mapError = "";
        private bool mapBuilding;
        private readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        /// <summary>
        /// New random value on each plugin load; all three write endpoints require it in
        /// X-Wayfinder-Token.
        /// </summary>
        private readonly string pinToken = Guid.NewGuid().ToString("N");
        private readonly ConcurrentQueue<PinJob> pinQueue = new ConcurrentQueue<PinJob>();
        private readonly ConcurrentDictionary<string, PinJob> pinJobs = new ConcurrentDictionary<string, PinJob>();
        private Type playerType, znetType, generatorType;
        private float nextResourceScan;
        private int resourceRevision;
        private volatile byte[] resourceData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":\"\",\"resources\":[]}");
        private string resourceError = "";
        private VisibilityBook observationBook;
        private readonly CustomWatchEngine customWatchEngine = new CustomWatchEngine();
        private readonly List<VisibilityCreature> visibilityCreatures = new List<VisibilityCreature>();
        private readonly List<CrewMember> visibilityCrew = new List<CrewMember>();
        private readonly List<SharedPing> sharedPings = new List<SharedPing>();
        /// <summary>
        /// Per ping sender, the last seen (timer, x, z), used to tell a new ping from the same one
        /// seen again.
        /// </summary>
        private readonly Dictionary<string, Tuple<float, float, float>> pingTimers = new Dictionary<string, Tuple<float, float, float>>();
        private SailingState sailingState = new SailingState();
        private ServerIndexState serverIndex = new ServerIndexState();
        private volatile byte[] visibilityData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":\"\",\"records\":[]}");
        private readonly string observationSession = Guid.NewGuid().ToString("N");
        private int visibilityRevision, pingSequence;
        private string visibilityError = "";
        private string observationError = "";
        private float nextVisibilityHeavy, nextObservationSave, nextServerIndex;
        private readonly ConcurrentQueue<VisibilityJob> visibilityQueue = new ConcurrentQueue<VisibilityJob>();
        private readonly ConcurrentDictionary<string, VisibilityJob> visibilityJobs = new ConcurrentDictionary<string, VisibilityJob>();
        private object destructionManager;
        private FieldInfo destructionField;
        private Delegate destructionHandler;
        private float nextSharedPing;
        /// <summary>
        /// Body is kept so a retried request id can be compared with the original; Result is
        /// volatile because the main thread writes it and request threads read it.
        /// </summary>
        private sealed class PinJob { public string Id, Body; public volatile string Result; }
        private sealed class VisibilityJob { public string Id, Body; public volatile string Result; }

        /// <summary>
        /// Registers the config first, then reads the port and hosted origin once, so changing them
        /// needs a restart. The listener binds to the loopback address only, and the server thread
        /// is a background thread that will not keep the game process alive. If Start fails, for
        /// example because the port is taken, the game side keeps running without a bridge.
        /// </summary>
        private void Awake() {
            ConfigureAlerts();
            ConfigureBoats();
            port = Config.Bind("Bridge", "Port", 8765, "Local HTTP port; use the same port in your browser.").Value;
            // The trailing slash is trimmed because browsers send origins without one, and
            // AllowedMapOrigin compares exactly.
            hostedOrigin = Config.Bind("Bridge", "HostedOrigin", PublicMapOrigin, "Additional exact map origin allowed alongside the TallaTix, platform and local maps.").Value.TrimEnd('/');
            try {
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                running = true;
                server = new Thread(Serve) { IsBackground = true, Name = "Wayfinder local HTTP" };
                server.Start();
                Logger.LogInfo("Wayfinder ready: http://127.0.0.1:" + port + " — enter a world to start tracking.");
            } catch (Exception ex) {
                Logger.LogError("Cannot start local bridge. Port may be occupied: " + ex.Message);
            }
        }

        /// <summary>
        /// Only successful lookups are cached, so a missing type is searched for again on every
        /// call. Assembly.GetType needs the full type name, so these short names only find types
        /// declared outside any namespace.
        /// </summary>
        private Type GameType(string name) {
            if (types.TryGetValue(name, out var t)) return t;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                t = assembly.GetType(name, false);
                if (t != null) { types[name] = t; return t; }
            }
            return null;
        }

        /// <summary>
        /// Works on an instance or, when given a Type, on static members. It tries a field first
        /// and falls back to a property when the field is missing or null. A missing member yields
        /// null, so chained Read and Call lookups collapse to null instead of throwing.
        /// </summary>
        private static object Read(object obj, string name) {
            if (obj == null) return null;
            Type t = obj as Type ?? obj.GetType();
            object target = obj is Type ? null : obj;
            var field = t.GetField(name, Flags);
            object value = field == null ? null : field.GetValue(target);
            if (value != null) return value;
            var prop = t.GetProperty(name, Flags);
            return prop == null ? null : prop.GetValue(target, null);
        }

        /// <summary>
        /// Only parameterless methods are found. Exceptions thrown by the target arrive wrapped in
        /// TargetInvocationException, which is why callers report ex.GetBaseException().Message.
        /// </summary>
        private static object Call(object obj, string name) {
            if (obj == null) return null;
            Type t = obj as Type ?? obj.GetType();
            var method = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
            return method == null ? null : method.Invoke(obj is Type ? null : obj, null);
        }

        /// <summary>
        /// Runs at most twice a second using unscaled time, so a zero time scale does not stop it.
        /// Order: resolve types, find the local player, reset on leaving or changing worlds, drain
        /// queued writes, then run the scans on their own timers (resources 3 s, locations 10 s,
        /// creatures 1 s, which also drives visibility and alerts). It starts the terrain build
        /// once per world and publishes state last so the counts and versions reflect this tick.
        /// </summary>
        private void Update() {
            if (Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + 0.5f;
            try {
                playerType = playerType ?? GameType("Player");
                znetType = znetType ?? GameType("ZNet");
                generatorType = generatorType ?? GameType("WorldGenerator");
                Component player = Read(playerType, "m_localPlayer") as Component;
                if (player == null) {
                    RejectPendingPins("Enter a world before importing pins.");
                    RejectVisibilityCommands("Enter a world before using visibility controls.");
                    // Leaving a world clears every feed through ClearPois; with no world active,
                    // leftover alert state from a pending request or a known player is still
                    // cleared.
                    if (worldId.Length > 0) {
                        generation++;
                        worldId = "";
                        mapPng = null;
                        mapBuilding = false;
                        progress = 0;
                        ClearPois();
                    } else if (alertPlayerId.Length > 0 || alertSettingsQueue.Count > 0) ClearAlerts();
                    Publish(false, Vector3.zero, 0, "", "", "");
                    return;
                }
                object znet = Read(znetType, "instance");
                object world = Call(znet, "GetWorld") ?? Read(znet, "m_world");
                if (world == null) {
                    RejectPendingPins("World metadata is not ready.");
                    ResetVisibility();
                    ClearAlerts();
                    Publish(false, Vector3.zero, 0, "", "World metadata unavailable; check Valheim compatibility.", "");
                    return;
                }
                string id = Convert.ToString(Read(world, "m_uid"), CultureInfo.InvariantCulture);
                string seed = Convert.ToString(Read(world, "m_seedName"), CultureInfo.InvariantCulture);
                string name = Convert.ToString(Read(world, "m_name"), CultureInfo.InvariantCulture);
                // Without a world uid, the id falls back to name and seed, for example
                // "Midgard:abc".
                if (string.IsNullOrEmpty(id)) id = name + ":" + seed;
                if (id != worldId) {
                    generation++;
                    worldId = id; worldName = name; seedName = seed;
                    // worldId is updated before ClearPois so the emptied feeds already carry the
                    // new world's id and seed.
                    mapPng = null; progress = 0; mapBuilding = false; mapError = ""; ClearPois();
                }
                ProcessPendingPins(player);
                ProcessAlertSettings(player);
                EnsureObservationBook();
                if (Time.unscaledTime >= nextResourceScan) {
                    nextResourceScan = Time.unscaledTime + 3f;
                    CaptureResources(player);
                }
                if (Time.unscaledTime >= nextPoiScan) {
                    nextPoiScan = Time.unscaledTime + 10f;
                    CapturePois();
                }
                if (Time.unscaledTime >= nextEntityScan) {
                    nextEntityScan = Time.unscaledTime + 1f;
                    CaptureEntities(player);
                }
                // A build is started only when none exists, none is running and none has failed; a
                // failed build is retried only after a world change clears mapError.
                if (mapPng == null && !mapBuilding && string.IsNullOrEmpty(mapError)) {
                    object generator = Read(generatorType, "instance");
                    if (generator != null) {
                        mapBuilding = true;
                        StartCoroutine(BuildMap(generator, generation));
                    }
                }
                Publish(true, player.transform.position, player.transform.eulerAngles.y,
                    Convert.ToString(Call(player, "GetCurrentBiome")), mapError, Convert.ToString(Call(player, "GetPlayerName")));
            } catch (Exception ex) {
                // Any reflection failure in this tick fails queued pin imports and publishes a
                // disconnected state carrying the error text.
                RejectPendingPins("Game API unavailable. Reconnect the world and retry.");
                Publish(false, Vector3.zero, 0, "", "Game API mismatch: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Resets every per-world feed, not only locations: visibility, alerts, resources and
        /// creatures. nextPoiScan is zeroed so locations are scanned again on the next tick.
        /// </summary>
        private void ClearPois() {
            ResetVisibility();
            ClearAlerts();
            ClearResources(); ClearEntities();
            poiCount = 0;
            poiSignature = "";
            poiError = "";
            nextPoiScan = 0;
            poiData = Encoding.UTF8.GetBytes("{\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"locations\":[]}");
            poiRevision++;
        }

        /// <summary>
        /// Publishes an empty creature feed under the current world id and zeroes the timer so the
        /// next Update rescans at once.
        /// </summary>
        private void ClearEntities() {
            entityCount = 0;
            entityError = "";
            nextEntityScan = 0;
            entityRevision++;
            entityData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"entities\":[]}");
        }

        /// <summary>
        /// One pass over Character.GetAllCharacters builds three outputs: entity JSON rows, alert
        /// sightings and visibility creature records. A creature that throws is counted and
        /// skipped. Visibility runs before rare alerts because it adds boat and watch sightings to
        /// the same list the detector reads.
        /// </summary>
        private void CaptureEntities(Component player) {
            visibilityCreatures.Clear();
            List<AlertSighting> alertSightings = new List<AlertSighting>();
            try {
                System.Collections.IEnumerable all = Call(GameType("Character"), "GetAllCharacters") as System.Collections.IEnumerable;
                if (all == null) throw new InvalidOperationException("Loaded creature registry is unavailable in this game version.");
                Vector3 p = player.transform.position;
                var rows = new List<Tuple<float, string>>();
                Type ai = GameType("AnimalAI");
                int failures = 0;
                foreach (object raw in all) {
                    var c = raw as Component;
                    if (!c) continue;
                    try {
                        // Players and dead characters are skipped before any other work.
                        if (Call(raw, "IsPlayer") is bool b && b || Call(raw, "IsDead") is bool d && d) continue;
                        Vector3 q = c.transform.position;
                        float dx = q.x - p.x, dz = q.z - p.z, h2 = dx * dx + dz * dz;
                        // NaN compares false with everything, so it needs its own test to be
                        // excluded.
                        if (float.IsNaN(h2) || h2 > 160000f) continue;
                        string prefab = c.gameObject.name.Replace("(Clone)", "").Trim();
                        if (prefab.Length == 0) continue;
                        string faction = Convert.ToString(Call(raw, "GetFaction"));
                        // A creature counts as an animal by prefab name, by the AnimalsVeg
                        // faction, or by having an AnimalAI component.
                        bool animal = AnimalNames.Contains(prefab.Split('_')[0]) || faction == "AnimalsVeg" || (ai != null && c.GetComponent(ai) != null);
                        string hover = Convert.ToString(Call(raw, "GetHoverName"));
                        bool tamed = Call(raw, "IsTamed") is bool bTamed && bTamed;
                        // The level is clamped to 1 to 100, and a missing value counts as 1.
                        int level = Math.Max(1, Math.Min(100, Convert.ToInt32(Call(raw, "GetLevel") ?? 1)));
                        // This id uses the Unity instance id, unlike StableCreatureId, so it
                        // changes when the creature is reloaded.
                        string creatureId = worldId + ":" + c.GetInstanceID().ToString(CultureInfo.InvariantCulture);
                        string entityJson = "{\"id\":" + Q(creatureId) + ",\"prefab\":" + Q(prefab) + ",\"name\":" + Q(hover) + ",\"animal\":" + (animal ? "true" : "false") + ",\"tamed\":" + (tamed ? "true" : "false") + ",\"level\":" + level + ",\"x\":" + N(q.x) + ",\"y\":" + N(q.y) + ",\"z\":" + N(q.z) + "}";
                        rows.Add(Tuple.Create(h2, entityJson));
                        AlertSighting alertSighting = CreatureSighting(c, prefab, hover, animal, tamed, level, (float)Math.Sqrt(h2));
                        if (alertSighting != null) alertSightings.Add(alertSighting);
                        visibilityCreatures.Add(ReadVisibilityCreature(c, player, prefab, hover, animal, tamed, level, (float)Math.Sqrt(h2)));
                    } catch { failures++; }
                }
                // Only the nearest 768 rows by horizontal distance are published, and truncated
                // says whether more were found.
                string[] capped = rows.OrderBy(x => x.Item1).Take(768).Select(x => x.Item2).ToArray();
                entityCount = capped.Length; entityRevision++;
                entityError = failures > 0 ? failures + " loaded creatures could not be read." : "";
                string json = "{\"protocol\":1,\"source\":\"live\",\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"capturedAt\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ",\"radius\":400,\"truncated\":" + (rows.Count > 768 ? "true" : "false") + ",\"entities\":[" + string.Join(",", capped) + "]}";
                entityData = Encoding.UTF8.GetBytes(json);
            } catch (Exception ex) { ClearEntities(); visibilityCreatures.Clear(); alertSightings.Clear(); entityError = "Creature scan unavailable: " + ex.GetBaseException().Message; }
            CaptureVisibility(player, alertSightings);
            CaptureRareAlerts(player, alertSightings);
        }

        /// <summary>
        /// Reads the location list through GetLocationList or, failing that, the
        /// m_locationInstances dictionary, and stops after 50000 entries. Entries without a Vector3
        /// position or a name are skipped. The new JSON is compared with the previous string, and
        /// only a change replaces the feed and bumps the revision, so clients download it again
        /// only when it differs.
        /// </summary>
        private void CapturePois() {
            try {
                object zones = Read(GameType("ZoneSystem"), "instance");
                System.Collections.IEnumerable instances = Call(zones, "GetLocationList") as System.Collections.IEnumerable;
                if (instances == null) {
                    var dictionary = Read(zones, "m_locationInstances") as System.Collections.IDictionary;
                    if (dictionary != null) instances = dictionary.Values;
                }
                if (instances == null) { poiError = "Location registry is unavailable in this game version."; return; }

                var rows = new List<string>();
                foreach (object instance in instances) {
                    if (rows.Count >= 50000) break;
                    object data = Read(instance, "m_location");
                    object position = Read(instance, "m_position");
                    string name = Convert.ToString(Read(data, "m_name"));
                    if (!(position is Vector3)) continue;
                    Vector3 p = (Vector3)position;
                    if (string.IsNullOrEmpty(name)) continue;
                    bool placed = Read(instance, "m_placed") is bool b && b;
                    rows.Add("{\"prefab\":" + Q(name) + ",\"x\":" + N(p.x) + ",\"z\":" + N(p.z) + ",\"placed\":" + (placed ? "true" : "false") + "}");
                }
                string signature = "{\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"source\":\"game\",\"locations\":[" + string.Join(",", rows) + "]}";
                if (signature != poiSignature) {
                    poiSignature = signature;
                    poiData = Encoding.UTF8.GetBytes(signature);
                    poiCount = rows.Count;
                    poiRevision++;
                }
                poiError = rows.Count == 0 ? "No locations available yet. On a remote server the client may not have the full registry; import a generator export instead." : "";
            } catch (Exception ex) {
                poiError = "Location scan unavailable: " + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Finds the first overload with the given name whose first two parameters are floats and
        /// whose other parameters are all optional or out, for calling as (x, z).
        /// </summary>
        private static MethodInfo XYMethod(Type t, string name) {
            return t.GetMethods(Flags).Where(m => m.Name == name).FirstOrDefault(m => {
                var p = m.GetParameters();
                return p.Length >= 2 && p[0].ParameterType == typeof(float) && p[1].ParameterType == typeof(float)
                    && p.Skip(2).All(x => x.IsOptional || x.IsOut);
            });
        }

        /// <summary>
        /// Builds a reusable argument array: out parameters get an instance of their element type,
        /// optional ones their default, and the rest 0f; the two leading floats are overwritten for
        /// each sample.
        /// </summary>
        private static object[] Args(MethodInfo m) {
            return m.GetParameters().Select(p =>
                p.IsOut ? Activator.CreateInstance(p.ParameterType.GetElementType())
                : p.IsOptional ? p.DefaultValue
                : (object)0f).ToArray();
        }

        /// <summary>
        /// Coroutine that samples a 512 by 512 grid over the square from -Extent to Extent. It
        /// works for about 2 ms per frame and then yields, publishing progress as it goes. The
        /// ticket is checked before every slice, so a world change abandons the build. The finished
        /// PNG replaces mapPng and bumps mapRevision, which changes mapVersion so clients reload
        /// the image.
        /// </summary>
        private IEnumerator BuildMap(object gen, int ticket) {
            MethodInfo heightMethod = XYMethod(gen.GetType(), "GetHeight");
            MethodInfo biomeMethod = XYMethod(gen.GetType(), "GetBiome");
            if (heightMethod == null || biomeMethod == null) {
                mapError = "Terrain API unavailable in this Valheim version. Player tracking still works.";
                mapBuilding = false;
                yield break;
            }
            object[] heightArgs = Args(heightMethod);
            object[] biomeArgs = Args(biomeMethod);
            Color32[] pixels = new Color32[512 * 512];
            Stopwatch watch = new Stopwatch();
            int index = 0;
            float water = 30f;
            object zones = Read(GameType("ZoneSystem"), "instance");
            object waterLevel = Read(zones, "m_waterLevel");
            // The water line defaults to 30 unless ZoneSystem exposes m_waterLevel.
            if (waterLevel != null) water = Convert.ToSingle(waterLevel);

            while (index < pixels.Length) {
                if (ticket != generation) yield break;
                watch.Restart();
                try {
                    do {
                        // Pixel centres: index 0 maps to x = ((0 + 0.5) / 512 × 2 − 1) × 10500 ≈
                        // −10479.49. Column gives x and row gives z, and Unity textures start at
                        // the lower-left, so negative z is at the bottom of the image.
                        float x = (((index % 512) + .5f) / 512f * 2f - 1f) * Extent;
                        float z = (((index / 512) + .5f) / 512f * 2f - 1f) * Extent;
                        // Points outside the disc of radius Extent get a fixed colour without
                        // calling the generator.
                        if (x * x + z * z > Extent * Extent) pixels[index] = new Color32(13, 29, 37, 255);
                        else {
                            heightArgs[0] = x; heightArgs[1] = z;
                            float height = Convert.ToSingle(heightMethod.Invoke(gen, heightArgs));
                            if (height < water) {
                                // Underwater pixels get one shade when within 8 units of the
                                // surface and another when deeper; biomes are only sampled for
                                // land.
                                pixels[index] = height > water - 8f ? new Color32(43, 83, 89, 255) : new Color32(24, 57, 70, 255);
                            } else {
                                biomeArgs[0] = x; biomeArgs[1] = z;
                                pixels[index] = BiomeColor(Convert.ToString(biomeMethod.Invoke(gen, biomeArgs)), height);
                            }
                        }
                    } while (++index < pixels.Length && watch.ElapsedMilliseconds < 2);
                } catch (Exception ex) {
                    mapError = "Terrain sampling failed: " + ex.GetBaseException().Message;
                    mapBuilding = false;
                    yield break;
                }
                progress = (float)index / pixels.Length;
                yield return null;
            }
            if (ticket != generation) yield break;
            Texture2D tex = null;
            try {
                tex = new Texture2D(512, 512, TextureFormat.RGBA32, false);
                tex.SetPixels32(pixels);
                tex.Apply();
                mapPng = tex.EncodeToPNG();
                mapRevision++;
                Logger.LogInfo("Wayfinder terrain overview ready.");
            } catch (Exception ex) {
                mapError = "Terrain image failed: " + ex.Message;
            } finally {
                // The texture is only needed to encode the PNG, so it is destroyed whether or not
                // encoding succeeded.
                if (tex) Destroy(tex);
                mapBuilding = false;
            }
        }

        /// <summary>
        /// Picks a base colour from the biome's name and brightens it with altitude: shade = 0.88 +
        /// min(altitude, 200) / 1100, between 0.88 and about 1.062. For example, Mountain red 204
        /// at 200 m gives 216 after truncation. The largest base value, 209, reaches only 221, so
        /// the byte casts cannot overflow.
        /// </summary>
        private static Color32 BiomeColor(string biome, float altitude) {
            Color32 c;
            switch (biome) {
                case "Meadows": c = new Color32(132, 148, 95, 255); break;
                case "BlackForest": c = new Color32(58, 93, 70, 255); break;
                case "Swamp": c = new Color32(84, 91, 65, 255); break;
                case "Mountain": c = new Color32(204, 209, 196, 255); break;
                case "Plains": c = new Color32(181, 164, 99, 255); break;
                case "Mistlands": c = new Color32(112, 103, 125, 255); break;
                case "AshLands": case "Ashlands": c = new Color32(121, 72, 60, 255); break;
                case "DeepNorth": c = new Color32(179, 205, 208, 255); break;
                default: c = new Color32(107, 131, 96, 255); break;
            }
            float shade = 0.88f + Math.Min(altitude, 200f) / 1100f;
            return new Color32((byte)(c.r * shade), (byte)(c.g * shade), (byte)(c.b * shade), 255);
        }

        private static string Q(string s) {
            if (s == null) return "\"\"";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char ch in s) {
                if (ch == '\\' || ch == '"') sb.Append('\\').Append(ch);
                else if (ch < 32) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// NaN and infinities become 0. Other values keep up to three decimals in invariant
        /// culture, so 12.34567 prints as 12.346 and 5 prints as 5.
        /// </summary>
        private static string N(float f) {
            return float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the state object in stages, each time cutting the closing brace and appending
        /// more fields, with the pin capability fragment last. Each version string pairs worldId
        /// with a revision, so a world change gives new versions even when revision numbers
        /// coincide.
        /// </summary>
        private void Publish(bool connected, Vector3 pos, float heading, string biome, string error, string name = "") {
            var text = "{\"protocol\":1,\"connected\":" + (connected ? "true" : "false") +
                ",\"x\":" + N(pos.x) + ",\"z\":" + N(pos.z) + ",\"y\":" + N(pos.y) +
                ",\"heading\":" + N(heading) + ",\"worldId\":" + Q(worldId) + ",\"world\":" + Q(worldName) +
                ",\"seed\":" + Q(seedName) + ",\"biome\":" + Q(biome) + ",\"name\":" + Q(name) +
                ",\"mapReady\":" + (mapPng != null ? "true" : "false") + ",\"mapVersion\":" + Q(worldId + ":" + mapRevision) +
                ",\"mapProgress\":" + N(progress) + ",\"extent\":" + Extent + ",\"error\":" + Q(error) + "}";
            text = text.Substring(0, text.Length - 1) + ",\"poiCount\":" + poiCount +
                ",\"poiVersion\":" + Q(worldId + ":" + poiRevision) + ",\"poiError\":" + Q(poiError) + "}";
                            text = text.Substring(0, text.Length - 1) + ",\"bridgeVersion\":\"1.8.0\",\"entitySupport\":true,\"entityCount\":" + entityCount +
                ",\"entityVersion\":" + Q(worldId + ":" + entityRevision) + ",\"entityError\":" + Q(entityError) + ",\"alertSupport\":true,\"alertVersion\":" + Q(worldId + ":" + alertRevision) + ",\"visibilitySupport\":true,\"visibilityVersion\":" + Q(worldId + ":" + visibilityRevision) + "}";
            state = Encoding.UTF8.GetBytes(text.Substring(0, text.Length - 1) + PinCapabilities(connected) + "}");
        }

        /// <summary>
        /// GetContext blocks until a request arrives; each one is handed to the thread pool so a
        /// slow response cannot hold up the next. Errors are ignored while running; once OnDestroy
        /// clears running, stopping the listener makes GetContext throw and the loop exits.
        /// </summary>
        private void Serve() {
            while (running) {
                try {
                    var c = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Respond(c));
                } catch {
                    if (!running) break;
                }
            }
        }

        /// <summary>
        /// Url.Host comes from the request's Host header, so only requests addressed to the
        /// loopback literal are served. An Origin header, when present, must be allowed, while
        /// requests without one, such as opening the page directly, may proceed to GET routes.
        /// Allowed origins are echoed back for CORS, and OPTIONS preflights are answered 204. Write
        /// routes are tried first; everything else is GET-only snapshots or a fixed set of web
        /// files.
        /// </summary>
        private void Respond(HttpListenerContext c) {
            try {
                string origin = c.Request.Headers["Origin"];
                string localOrigin = "http://127.0.0.1:" + port;
                // Rejected requests get a bare 403 with no body; the finally block still closes
                // the response.
                if (c.Request.Url.Host != "127.0.0.1" || (origin != null && !AllowedMapOrigin(origin, localOrigin))) { c.Response.StatusCode = 403; return; }
                c.Response.Headers["Cache-Control"] = "no-store";
                c.Response.Headers["X-Content-Type-Options"] = "nosniff";
                c.Response.Headers["Vary"] = "Origin";
                if (origin != null) {
                    c.Response.Headers["Access-Control-Allow-Origin"] = origin;
                    c.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                }
                if (c.Request.HttpMethod == "OPTIONS") {
                    c.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                    c.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Wayfinder-Token, X-Wayfinder-Request";
                    c.Response.StatusCode = 204;
                    return;
                }
                if (RespondPinImport(c, origin, localOrigin)) return;
                if (RespondAlertSettings(c, origin, localOrigin)) return;
                if (RespondVisibility(c, origin, localOrigin)) return;
                if (c.Request.HttpMethod != "GET") { c.Response.StatusCode = 405; return; }
                byte[] data;
                string p = c.Request.Url.AbsolutePath;
                if (p == "/api/state") { data = state; c.Response.ContentType = "application/json; charset=utf-8"; }
                else if (p == "/api/pois") { data = poiData; c.Response.ContentType = "application/json; charset=utf-8"; }
                else if (p == "/api/entities") { data = entityData; c.Response.ContentType = "application/json; charset=utf-8"; }
                else if (p == "/api/resources") { data = resourceData; c.Response.ContentType = "application/json; charset=utf-8"; }
                else if (p == "/api/alerts") { data = alertData; c.Response.ContentType = "application/json; charset=utf-8"; }
                else if (p == "/api/visibility") { data = visibilityData; c.Response.ContentType = "application/json; charset=utf-8"; }
                else if (p == "/api/map.png") {
                    data = mapPng;
                    // The terrain image answers 404 until the first build finishes.
                    if (data == null) { c.Response.StatusCode = 404; return; }
                    c.Response.ContentType = "image/png";
                } else {
                    string file = p == "/" ? "index.html" : p.TrimStart('/');
                    var types = new Dictionary<string, string> { ["index.html"] = "text/html; charset=utf-8", ["style.css"] = "text/css; charset=utf-8", ["app.mjs"] = "text/javascript; charset=utf-8", ["core.mjs"] = "text/javascript; charset=utf-8", ["pois.mjs"] = "text/javascript; charset=utf-8", ["fflate.mjs"] = "text/javascript; charset=utf-8", ["Wayfinder-Mod.zip"] = "application/zip" };
                    // Only the file names in this table are served from the web folder next to the
                    // plugin; any other path answers 404.
                    if (!types.TryGetValue(file, out string type)) { c.Response.StatusCode = 404; return; }
                    string path = Path.Combine(Path.GetDirectoryName(Info.Location), "web", file);
                    if (!File.Exists(path)) { c.Response.StatusCode = 404; return; }
                    data = File.ReadAllBytes(path);
                    c.Response.ContentType = type;
                }
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
            } catch {
                // A failed request, such as one whose body is not UTF-8, is answered 500, not 200.
                try { c.Response.StatusCode = 500; } catch { }
            } finally {
                // Closing in finally sends a response on every path, including early returns and
                // errors.
                try { c.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Saves first, while the observation book still exists, and then detaches the destroy
        /// handler so the game no longer calls into this plugin. It rejects queued commands, stops
        /// the server loop, and bumps generation so a running terrain build ends.
        /// </summary>
        private void OnDestroy() {
            SaveObservations();
            DetachDestructionObserver();
            RejectVisibilityCommands("Wayfinder stopped.");
            running = false;
            generation++;
            try { listener?.Stop(); listener?.Close(); } catch { }
        }
        /// <summary>
        /// Case-insensitive prefix match: for example, MineRock_Tin becomes minerock_tin, which
        /// returns Tin. Any prefab without a listed prefix returns null and is ignored by the
        /// resource scan.
        /// </summary>
        private static string MineralKind(string prefab) {
            string id = prefab.ToLowerInvariant();
            if (id.StartsWith("minerock_copper") || id.StartsWith("rock4_copper")) return "Copper";
            if (id.StartsWith("silvervein") || id.StartsWith("minerock_silver")) return "Silver";
            if (id.StartsWith("minerock_tin")) return "Tin";
            if (id.StartsWith("minerock_obsidian")) return "Obsidian";
            if (id.StartsWith("minerock_iron") || id.StartsWith("muddyscrappile")) return "Iron scrap";
            if (id.StartsWith("minerock_meteorite") || id.StartsWith("flametal")) return "Flametal";
            return null;
        }

        /// <summary>
        /// Publishes an empty resource feed for the current world and zeroes the timer so the next
        /// Update rescans.
        /// </summary>
        private void ClearResources() {
            resourceData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"capturedAt\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ",\"resources\":[]}");
            resourceRevision++;
            nextResourceScan = 0;
            resourceError = "";
        }

        /// <summary>
        /// Searches three component types and counts a node once by instance id and once by
        /// observation id, even if it carries several of these components. Nodes within 400 m are
        /// recorded in the observation book, depleted ones included. Only nodes with a piece left,
        /// or with no hit-area list at all, go into the published feed, nearest 512 first.
        /// </summary>
        private void CaptureResources(Component player) {
            try {
                var rows = new List<Tuple<float, string>>();
                var seen = new HashSet<int>();
                var identitySeen = new HashSet<string>();
                Vector3 origin = player.transform.position;
                foreach (string typeName in new[] { "MineRock", "MineRock5", "Destructible" }) {
                    Type t = GameType(typeName);
                    if (t == null) continue;
                    foreach (object raw in UnityEngine.Object.FindObjectsByType(t, FindObjectsSortMode.None)) {
                        var c = raw as Component;
                        if (!c || !seen.Add(c.GetInstanceID()) || !c.gameObject.activeInHierarchy) continue;
                        string prefab = c.gameObject.name.Replace("(Clone)", "").Trim();
                        string mineral = MineralKind(prefab);
                        if (mineral == null || !identitySeen.Add(ObservationId(c))) continue;
                        Vector3 p = c.transform.position;
                        float dx = p.x - origin.x, dz = p.z - origin.z, h2 = dx * dx + dz * dz;
                        if (float.IsNaN(h2) || h2 > 160000f) continue;
                        var hits = Read(c, "m_hitAreas") as System.Collections.IEnumerable;
                        bool havePiece = false;
                        int remaining = 0, total = 0;
                        // Collider entries only show whether a piece is still present. Entries
                        // with a float m_health are counted as sections, so healths [0, 0, 12, 0,
                        // 3] give total 5 and remaining 2.
                        if (hits != null) foreach (object hit in hits) {
                            var collider = hit as Collider;
                            if (collider != null) {
                                if (collider.enabled && collider.gameObject.activeInHierarchy) havePiece = true;
                                continue;
                            }
                            object value = Read(hit, "m_health");
                            if (value is float health) {
                                total++;
                                if (health > 0) { havePiece = true; remaining++; }
                            }
                        }
                        // A node is depleted when AllDestroyed returns true or when every counted
                        // section is at zero or below.
                        bool depleted = Call(c, "AllDestroyed") as bool? == true || (total > 0 && remaining == 0);
                        // Section counts are -1 when no health entries were found, which
                        // ObserveResource treats as unknown.
                        ObserveResource(c, prefab, mineral, total > 0 ? remaining : -1, total > 0 ? total : -1, depleted);
                        if (hits != null && !havePiece) continue;
                        string json = "{\"id\":" + Q(worldId + ":ore:" + c.GetInstanceID()) + ",\"prefab\":" + Q(prefab)
                            + ",\"name\":" + Q(mineral + " deposit") + ",\"mineral\":" + Q(mineral)
                            + ",\"x\":" + N(p.x) + ",\"y\":" + N(p.y) + ",\"z\":" + N(p.z) + "}";
                        rows.Add(Tuple.Create(h2, json));
                    }
                }
                resourceData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"source\":\"loaded terrain\",\"capturedAt\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ",\"radius\":400,\"resources\":[" + string.Join(",", rows.OrderBy(r => r.Item1).Take(512).Select(r => r.Item2)) + "]}");
                resourceRevision++;
                resourceError = "";
            } catch (Exception ex) {
                ClearResources();
                resourceError = "Mineral scan unavailable: " + ex.GetBaseException().Message;
            }
        }

        private static long UtcNow() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        /// <summary>
        /// Turns a reading into a 0 to 1 fraction: 1.2 becomes 1, and null or non-finite values
        /// become -1, which means unknown throughout the records.
        /// </summary>
        private static float Fraction(object value) {
            if (value == null) return -1;
            float f = Convert.ToSingle(value, CultureInfo.InvariantCulture);
            if (float.IsNaN(f) || float.IsInfinity(f)) return -1;
            return Math.Max(0, Math.Min(1, f));
        }
        private object ComponentOf(Component component, string name) {
            Type type = GameType(name);
            return component && type != null ? component.GetComponent(type) : null;
        }
        /// <summary>
        /// Uses the component's m_nview field when present, else a ZNetView component on the same
        /// object.
        /// </summary>
        private object NetworkView(Component component) { return Read(component, "m_nview") ?? ComponentOf(component, "ZNetView"); }
        private object ObjectZdo(Component component) { return Call(NetworkView(component), "GetZDO"); }
        /// <summary>
        /// Returns "zdo:" plus the uid text, or null when there is no uid or its ID part is 0.
        /// </summary>
        private string ZdoId(object zdo) {
            object uid = Read(zdo, "m_uid");
            if (uid == null || Convert.ToUInt32(Read(uid, "ID") ?? 0) == 0) return null;
            return "zdo:" + Convert.ToString(uid, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// ZDO ids stay the same across sessions, so saved records match again after a restart. The
        /// "loaded:" fallback includes this session's random id, so it never matches a saved
        /// record.
        /// </summary>
        private string ObservationId(Component component) {
            return ZdoId(ObjectZdo(component)) ?? "loaded:" + observationSession + ":" + component.GetInstanceID();
        }
        /// <summary>
        /// Looks up the key hash from the game's ZDOVars static field with the given name. The
        /// fallback's runtime type picks the getter overload, so -1f selects a float getter and 0L
        /// a long one. The fallback is returned when the hash, the ZDO or the getter is missing, or
        /// when the result is null.
        /// </summary>
        private object ZdoValue(object zdo, string variable, string getter, object fallback) {
            Type zvars = GameType("ZDOVars");
            object hash = Read(zvars, variable);
            if (!(hash is int) || zdo == null) return fallback;
            MethodInfo method = zdo.GetType().GetMethod(getter, Flags, null, new[] { typeof(int), fallback.GetType() }, null);
            return method == null ? fallback : method.Invoke(zdo, new object[] { (int)hash, fallback }) ?? fallback;
        }
        /// <summary>
        /// Cleans the raw name and localises it through Localization.instance when it is a "$"
        /// token. If the result is empty or still a token, the prefab name with spaces is used
        /// instead. The result is cut to 100 characters.
        /// </summary>
        private string VisibilityName(string raw, string prefab) {
            string text = AlertText(raw);
            if (text.StartsWith("$")) {
                try {
                    object localization = Read(GameType("Localization"), "instance");
                    MethodInfo localize = localization == null ? null : localization.GetType().GetMethod("Localize", Flags, null, new[] { typeof(string) }, null);
                    text = AlertText(Convert.ToString(localize == null ? null : localize.Invoke(localization, new object[] { text })));
                } catch { text = ""; }
            }
            return (string.IsNullOrEmpty(text) || text.StartsWith("$") ? prefab.Replace('_', ' ') : text).Substring(0, Math.Min(100, (string.IsNullOrEmpty(text) || text.StartsWith("$") ? prefab.Replace('_', ' ') : text).Length));
        }
        /// <summary>
        /// Names the archive after the first 12 bytes of the SHA-256 of the world id, as 24 hex
        /// characters, so any world id gives a file name without path characters.
        /// </summary>
        private string ObservationPath(VisibilityBook book) {
            using (var sha = SHA256.Create()) {
                string id = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(book.WorldId)).Take(12).Select(b => b.ToString("x2")));
                return Path.Combine(Path.GetDirectoryName(Info.Location), "observations", id + ".json");
            }
        }
        /// <summary>
        /// Keeps the current book while world and seed match. Otherwise it saves the old book,
        /// starts a new one and clears watch state, then loads the saved archive if present.
        /// Archives over 8 MB or unreadable ones leave the book empty and set observationError.
        /// </summary>
        private void EnsureObservationBook() {
            if (observationBook != null && observationBook.WorldId == worldId && observationBook.Seed == seedName) return;
            SaveObservations();
            observationBook = new VisibilityBook { WorldId = worldId, Seed = seedName };
            customWatchEngine.Clear();
            observationError = "";
            try {
                string path = ObservationPath(observationBook);
                if (File.Exists(path)) {
                    if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new InvalidOperationException("Observation archive exceeds 8 MB.");
                    observationBook.Restore(UnityEngine.JsonUtility.FromJson<VisibilityArchive>(File.ReadAllText(path)));
                }
            } catch (Exception ex) { observationError = "Saved observations could not be read: " + ex.GetBaseException().Message; }
        }
        /// <summary>
        /// Writes only dirty books that belong to a world. The JSON goes to a temporary file first
        /// and then replaces or becomes the archive, so the old archive is never left half-written.
        /// On failure Dirty stays true, so a later save tries again.
        /// </summary>
        private void SaveObservations() {
            if (observationBook == null || !observationBook.Dirty || string.IsNullOrEmpty(observationBook.WorldId)) return;
            try {
                string path = ObservationPath(observationBook);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllText(temp, UnityEngine.JsonUtility.ToJson(observationBook.Export()), Encoding.UTF8);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                observationBook.Dirty = false;
                observationError = "";
            } catch (Exception ex) { observationError = "Observations are session-only because saving failed: " + ex.GetBaseException().Message; }
        }
        /// <summary>
        /// Removes this plugin's handler from the game's delegate field, ignoring errors, and
        /// always forgets the stored references so a later attach starts fresh.
        /// </summary>
        private void DetachDestructionObserver() {
            try { if (destructionManager != null && destructionField != null && destructionHandler != null) destructionField.SetValue(destructionManager, Delegate.Remove(destructionField.GetValue(destructionManager) as Delegate, destructionHandler)); }
            catch { }
            destructionManager = null; destructionField = null; destructionHandler = null;
        }
        /// <summary>
        /// Called on every creature scan. It returns early while already hooked to the same ZDOMan
        /// instance, and otherwise moves the hook to the current manager. The handler is combined
        /// into the m_onZDODestroyed delegate field so earlier subscribers stay in place.
        /// </summary>
        private void AttachDestructionObserver() {
            object manager = Read(GameType("ZDOMan"), "instance");
            if (manager == destructionManager && destructionHandler != null) return;
            DetachDestructionObserver();
            if (manager == null) return;
            try {
                FieldInfo field = manager.GetType().GetField("m_onZDODestroyed", Flags);
                if (field == null || !typeof(Delegate).IsAssignableFrom(field.FieldType)) return;
                Delegate handler = Delegate.CreateDelegate(field.FieldType, this, GetType().GetMethod("OnObservedZdoDestroyed", Flags));
                field.SetValue(manager, Delegate.Combine(field.GetValue(manager) as Delegate, handler));
                destructionManager = manager; destructionField = field; destructionHandler = handler;
            } catch (Exception ex) { visibilityError += " Confirmed-removal feed unavailable: " + ex.GetBaseException().Message; }
        }
        /// <summary>
        /// Called by the game when a network object is destroyed. It marks the matching observation
        /// as removed, ignores events when no book for the active world exists, and logs any error
        /// instead of letting it reach the game's caller.
        /// </summary>
        private void OnObservedZdoDestroyed(object zdo) {
            try {
                if (observationBook == null || observationBook.WorldId != worldId || string.IsNullOrEmpty(worldId)) return;
                string id = ZdoId(zdo);
                if (id != null) observationBook.Removed(id, UtcNow());
            } catch (Exception ex) { Logger.LogWarning("Wayfinder removal observation skipped: " + ex.GetBaseException().Message); }
        }
        /// <summary>
        /// Saves pending observations, then drops all per-world visibility state, detaches the
        /// destroy hook and rejects queued commands. It publishes an empty snapshot under the
        /// current world id.
        /// </summary>
        private void ResetVisibility() {
            SaveObservations();
            observationBook = null;
            fishingError = "";
            fishingTruncated = false;
            boatDamageDetector.Clear();
            customWatchEngine.Clear();
            visibilityCreatures.Clear();
            visibilityCrew.Clear();
            sharedPings.Clear();
            pingTimers.Clear();
            DetachDestructionObserver();
            sailingState = new SailingState();
            serverIndex = new ServerIndexState();
            nextVisibilityHeavy = nextServerIndex = nextObservationSave = 0;
            visibilityError = "";
            observationError = "";
            RejectVisibilityCommands("The active world or character changed.");
            visibilityRevision++;
            visibilityData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"records\":[],\"changes\":[],\"creatures\":[],\"crew\":[],\"pings\":[]}");
        }

        /// <summary>
        /// Builds one creature record for the visibility feed, with stars as level minus one and
        /// health as a fraction when max health is positive. Hostility comes from the AI's IsEnemy
        /// overload that takes a Character and is marked known only when that call returns a bool.
        /// The target is a creature, or else a structure with its observation id; hunger comes from
        /// a Tameable component when one answers.
        /// </summary>
        private VisibilityCreature ReadVisibilityCreature(Component character, Component player, string prefab, string name, bool animal, bool tamed, int level, float distance) {
            Vector3 p = character.transform.position;
            var c = new VisibilityCreature { id = StableCreatureId(character), prefab = prefab, name = VisibilityName(name, prefab), x = p.x, y = p.y, z = p.z, distance = distance, stars = level - 1, animal = animal, tamed = tamed };
            object maxHealth = Call(character, "GetMaxHealth"), health = Call(character, "GetHealth");
            if (maxHealth != null && health != null && Convert.ToSingle(maxHealth) > 0) c.health = Fraction(Convert.ToSingle(health) / Convert.ToSingle(maxHealth));
            object ai = Call(character, "GetBaseAI") ?? ComponentOf(character, "BaseAI"), target = Call(ai, "GetTargetCreature"), staticTarget = Call(ai, "GetStaticTarget");
            Type characterType = GameType("Character");
            if (ai != null && characterType != null) {
                MethodInfo isEnemy = ai.GetType().GetMethod("IsEnemy", Flags, null, new[] { characterType }, null);
                if (isEnemy != null && isEnemy.Invoke(ai, new object[] { player }) is bool enemy) { c.hostilityKnown = true; c.hostile = enemy; }
                c.alerted = Call(ai, "IsAlerted") is bool alerted && alerted;
                // The reference comparison is true only when the AI's current target is the local
                // player object.
                c.targetingYou = target == (object)player;
                if (target != null) { c.target = VisibilityName(Convert.ToString(Call(target, "GetHoverName")), "Creature"); c.targetKind = "creature"; }
                else if (staticTarget is Component staticComponent) { c.target = VisibilityName(Convert.ToString(Read(staticTarget, "m_name")), staticComponent.gameObject.name.Replace("(Clone)", "")); c.targetKind = "structure"; c.targetId = ObservationId(staticComponent); }
            }
            if (Call(ComponentOf(character, "Tameable"), "IsHungry") is bool hungry) { c.hungerKnown = true; c.hungry = hungry; }
            return c;
        }
        /// <summary>
        /// State is depleted, partly mined when some but not all counted sections remain, and
        /// present otherwise, including when sections are unknown (-1).
        /// </summary>
        private void ObserveResource(Component node, string prefab, string mineral, int sections, int total, bool depleted) {
            if (observationBook == null) return;
            Vector3 p = node.transform.position;
            observationBook.Observe(new Observation { id = ObservationId(node), kind = "resource", prefab = prefab, name = mineral + " deposit", x = p.x, y = p.y, z = p.z, sections = sections, totalSections = total, state = depleted ? "depleted" : total > 0 && sections >= 0 && sections < total ? "partly mined" : "present" }, UtcNow());
        }
        /// <summary>
        /// Records player-placed pieces within 400 m, stopping after 2500, with health, fuel,
        /// burning and portal-link values when the components exist. One failing piece stops the
        /// piece loop and adds an error. Graves nearby are then recorded under the owner's cleaned
        /// name.
        /// </summary>
        private void ScanConstruction(Component player) {
            Vector3 origin = player.transform.position;
            Type pieceType = GameType("Piece");
            if (pieceType == null) { visibilityError += " Construction API unavailable."; return; }
            int count = 0;
            foreach (var raw in UnityEngine.Object.FindObjectsByType(pieceType, FindObjectsSortMode.None)) {
                var piece = raw as Component;
                if (!piece || !piece.gameObject.activeInHierarchy || !(Call(piece, "IsPlacedByPlayer") is bool placed && placed)) continue;
                Vector3 p = piece.transform.position;
                float dx = p.x - origin.x, dz = p.z - origin.z;
                if (dx * dx + dz * dz > 160000f) continue;
                if (++count > 2500) { visibilityError += " Construction scan limited to 2,500 loaded pieces."; break; }
                try {
                    string prefab = piece.gameObject.name.Replace("(Clone)", "");
                    object nv = NetworkView(piece), zdo = Call(nv, "GetZDO");
                    var o = new Observation { id = ObservationId(piece), kind = "piece", prefab = prefab, name = VisibilityName(Convert.ToString(Read(piece, "m_name")), prefab), owner = Convert.ToString(Call(piece, "GetCreator"), CultureInfo.InvariantCulture), x = p.x, y = p.y, z = p.z };
                    object wear = ComponentOf(piece, "WearNTear");
                    if (wear != null && Call(nv, "IsValid") is bool valid && valid) o.health = Fraction(Call(wear, "GetHealthPercentage"));
                    object fireplace = ComponentOf(piece, "Fireplace");
                    if (fireplace != null) {
                        // Fuel is read from the ZDO, with -1 meaning missing. With infinite fuel
                        // the fraction is 1; otherwise 6 fuel of a 10 maximum gives 0.6.
                        float max = Convert.ToSingle(Read(fireplace, "m_maxFuel") ?? 0), fuel = Convert.ToSingle(ZdoValue(zdo, "s_fuel", "GetFloat", -1f));
                        if ((Read(fireplace, "m_infiniteFuel") as bool?) == true) o.fuel = 1;
                        else if (max > 0 && fuel >= 0) o.fuel = Fraction(fuel / max);
                        if (Call(fireplace, "IsBurning") is bool burning) o.burning = burning ? 1 : 0;
                    }
                    object teleport = ComponentOf(piece, "TeleportWorld");
                    if (teleport != null && Call(teleport, "HaveTarget") is bool ready) o.portal = ready ? 1 : 0;
                    observationBook.Observe(o, UtcNow());
                } catch (Exception ex) { visibilityError += " Piece observation skipped: " + ex.GetBaseException().Message; break; }
            }
            foreach (string typeName in new[] { "TombStone" }) {
                Type t = GameType(typeName);
                if (t == null) continue;
                foreach (var raw in UnityEngine.Object.FindObjectsByType(t, FindObjectsSortMode.None)) {
                    var c = raw as Component;
                    if (!c || !c.gameObject.activeInHierarchy) continue;
                    Vector3 p = c.transform.position;
                    float dx = p.x - origin.x, dz = p.z - origin.z;
                    if (dx * dx + dz * dz > 160000f) continue;
                    string prefab = c.gameObject.name.Replace("(Clone)", "");
                    var o = new Observation { id = ObservationId(c), kind = typeName == "Ship" ? "boat" : "grave", prefab = prefab, name = typeName == "Ship" ? VisibilityName(Convert.ToString(Read(c, "m_name")), prefab) : "Grave: " + AlertText(Convert.ToString(Call(c, "GetOwnerName"))), x = p.x, y = p.y, z = p.z };
                    object wear = ComponentOf(c, "WearNTear");
                    if (wear != null && Call(NetworkView(c), "IsValid") is bool valid && valid) o.health = Fraction(Call(wear, "GetHealthPercentage"));
                    observationBook.Observe(o, UtcNow());
                }
            }
        }
        /// <summary>
        /// Rebuilds the crew list with the local player first, as "you". Other players come from
        /// the server list only when they share their position, have a non-zero character id and
        /// are inside the world. Condition is known only for players also loaded locally, and the
        /// list stops at 100 entries including you. Shared pings are then read from chat world
        /// texts.
        /// </summary>
        private void ScanCrewAndPings(Component player) {
            visibilityCrew.Clear();
            var publicPlayers = Call(Read(znetType, "instance"), "GetPlayerList") as System.Collections.IEnumerable;
            var online = Call(playerType, "GetAllPlayers") as System.Collections.IEnumerable;
            var playersById = new Dictionary<string, Component>();
            if (online != null) foreach (object raw in online) { var c = raw as Component; if (c) playersById[StableCreatureId(c)] = c; }
            visibilityCrew.Add(new CrewMember { id = "you", name = AlertText(Convert.ToString(Call(player, "GetPlayerName"))), x = player.transform.position.x, z = player.transform.position.z, you = true, dead = Call(player, "IsDead") is bool selfDead && selfDead, conditionKnown = true, health = ReadHealth(player), source = "local" });
            if (publicPlayers != null) foreach (object raw in publicPlayers) {
                if (!(Read(raw, "m_publicPosition") is bool visible && visible) || !(Read(raw, "m_position") is Vector3 p)) continue;
                object identity = Read(raw, "m_characterID"); if (identity == null || Convert.ToUInt32(Read(identity, "ID") ?? 0) == 0) continue;
                // The local player is skipped here by comparing the listed character id with the
                // player's own network id.
                string crewId = Convert.ToString(identity, CultureInfo.InvariantCulture); if (crewId == StableCreatureId(player)) continue;
                var member = new CrewMember { id = crewId, name = AlertText(Convert.ToString(Read(raw, "m_name"))), x = p.x, z = p.z, source = "server-public" };
                if (playersById.TryGetValue(crewId, out Component detail)) { member.conditionKnown = true; member.dead = Call(detail, "IsDead") is bool b && b; member.health = ReadHealth(detail); }
                if (VisibilityBook.InWorld(member.x, member.z)) visibilityCrew.Add(member);
                if (visibilityCrew.Count >= 100) break;
            }
            object chat = Read(GameType("Chat"), "instance");
            var worldTexts = Read(chat, "WorldTexts") ?? Read(chat, "m_worldTexts");
            if (worldTexts is System.Collections.IEnumerable texts) foreach (object raw in texts) {
                if (Convert.ToString(Read(raw, "m_type")) != "Ping" || !(Read(raw, "m_position") is Vector3 p)) continue;
                string sender = Convert.ToString(Read(raw, "m_talkerID")); float timer = Convert.ToSingle(Read(raw, "m_timer") ?? 0f);
                // A ping counts as new when the sender has none recorded, its timer fell by more
                // than 0.1, or it moved more than 0.1 on x or z. For example, a timer that drops
                // from 5.0 to 0.3 at the same spot adds a second ping.
                if (!pingTimers.TryGetValue(sender, out var old) || timer < old.Item1 - .1f || Math.Abs(p.x - old.Item2) > .1f || Math.Abs(p.z - old.Item3) > .1f) sharedPings.Insert(0, new SharedPing { id = "ping:" + ++pingSequence, name = AlertText(Convert.ToString(Read(raw, "m_name"))), x = p.x, z = p.z, at = UtcNow() });
                pingTimers[sender] = Tuple.Create(timer, p.x, p.z);
            }
            // Pings older than 2 minutes are dropped, and the newest-first list keeps at most 30.
            sharedPings.RemoveAll(p => UtcNow() - p.at > 120000);
            if (sharedPings.Count > 30) sharedPings.RemoveRange(30, sharedPings.Count - 30);
        }
        /// <summary>
        /// Returns health over max health clamped to 0 to 1, or -1 when either value is missing or
        /// max is not positive.
        /// </summary>
        private float ReadHealth(object character) {
            object max = Call(character, "GetMaxHealth"), health = Call(character, "GetHealth");
            return max == null || health == null || Convert.ToSingle(max) <= 0 ? -1 : Fraction(Convert.ToSingle(health) / Convert.ToSingle(max));
        }
        /// <summary>
        /// Replaces the sailing state on each call: wind direction and intensity, the current
        /// environment name, and, when the player is on a ship, its position, heading, speed, speed
        /// setting and wind-angle factor.
        /// </summary>
        private void ScanSailing() {
            sailingState = new SailingState();
            object env = Read(GameType("EnvMan"), "instance");
            if (Call(env, "GetWindDir") is Vector3 wind && !float.IsNaN(wind.x) && !float.IsNaN(wind.z)) { sailingState.windKnown = true; sailingState.windX = wind.x; sailingState.windZ = wind.z; sailingState.intensity = Math.Max(0, Fraction(Call(env, "GetWindIntensity"))); }
            object weather = Call(env, "GetCurrentEnvironment"); if (weather != null) { sailingState.weatherKnown = true; sailingState.weather = AlertText(Convert.ToString(Read(weather, "m_name"))); }
            Component boat = Call(GameType("Ship"), "GetLocalShip") as Component;
            if (boat) {
                sailingState.boat = true; sailingState.x = boat.transform.position.x; sailingState.z = boat.transform.position.z; sailingState.heading = boat.transform.eulerAngles.y;
                sailingState.speed = Convert.ToSingle(Call(boat, "GetSpeed") ?? 0f);
                if (float.IsNaN(sailingState.speed) || float.IsInfinity(sailingState.speed)) sailingState.speed = 0;
                sailingState.speedSetting = Convert.ToString(Call(boat, "GetSpeedSetting")); sailingState.sailFactor = Fraction(Call(boat, "GetWindAngleFactor"));
            }
        }
        /// <summary>
        /// Runs once per creature scan. Each feed is wrapped on its own so one failure does not
        /// stop the rest, and visibilityError starts from the creature error and collects the
        /// others. Watches are evaluated only while alerts are enabled, and their hits go into the
        /// shared alert list. A host re-indexes every 60 seconds, observations are saved every 30
        /// seconds, and the whole snapshot is serialised with JsonUtility at the end.
        /// </summary>
        private void CaptureVisibility(Component player, List<AlertSighting> alerts) {
            EnsureObservationBook(); visibilityError = entityError; AttachDestructionObserver();
            try { ProcessVisibilityCommands(player); } catch (Exception ex) { visibilityError += " Command unavailable: " + ex.GetBaseException().Message; }
            try { if (Time.unscaledTime >= nextVisibilityHeavy) { nextVisibilityHeavy = Time.unscaledTime + 3f; ScanConstruction(player); } } catch (Exception ex) { visibilityError += " Construction feed unavailable: " + ex.GetBaseException().Message; }
            try { ScanCrewAndPings(player); } catch (Exception ex) { visibilityCrew.Clear(); visibilityError += " Crew feed unavailable: " + ex.GetBaseException().Message; }
            try { ScanSailing(); } catch (Exception ex) { sailingState = new SailingState(); visibilityError += " Wind feed unavailable: " + ex.GetBaseException().Message; }
            try { ScanBoats(player, alerts); } catch (Exception ex) { visibilityError += " Boat feed unavailable: " + ex.GetBaseException().Message; }
            try { ScanFishing(player); } catch (Exception ex) { fishingError = "Fish scan unavailable: " + ex.GetBaseException().Message; }
            // The book is always set here because EnsureObservationBook ran at the top of this
            // method.
            if (CurrentAlertSettings().enabled) alerts.AddRange(customWatchEngine.Evaluate(observationBook.Watches, visibilityCreatures, observationBook.Records.Values, player.transform.position.x, player.transform.position.z, sailingState, UtcNow()));
            object znet = Read(znetType, "instance");
            serverIndex.hosting = Call(znet, "IsServer") is bool server && server;
            // The coroutine is given the current book and stops if the book is replaced during the
            // scan.
            if (serverIndex.hosting && !serverIndex.indexing && Time.unscaledTime >= nextServerIndex) { nextServerIndex = Time.unscaledTime + 60f; StartCoroutine(IndexServerConstruction(observationBook)); }
            if (Time.unscaledTime >= nextObservationSave) { nextObservationSave = Time.unscaledTime + 30f; SaveObservations(); }
            visibilityRevision++;
            visibilityData = Encoding.UTF8.GetBytes(UnityEngine.JsonUtility.ToJson(new VisibilitySnapshot {
                revision = visibilityRevision, worldId = worldId, seed = seedName, playerId = Convert.ToString(Call(player, "GetPlayerID"), CultureInfo.InvariantCulture), capturedAt = UtcNow(), error = visibilityError, observationError = observationError, deletionSupport = destructionHandler != null, creatureError = entityError, creatureTruncated = visibilityCreatures.Count > 768,
                records = observationBook.Records.Values.ToList(), changes = observationBook.Changes, creatures = visibilityCreatures.OrderBy(c => c.distance).Take(768).ToList(), crew = visibilityCrew, pings = sharedPings, sailing = sailingState, watches = observationBook.Watches, trackedBoatId = observationBook.TrackedBoatId, boatHudEnabled = boatHudEnabled.Value, boatDamageAlerts = boatDamageAlerts.Value,
                serverIndex = serverIndex, fishingSupport = GameType("Fish") != null, fishingError = fishingError, fishingTruncated = fishingTruncated
            }));
        }
        /// <summary>
        /// Coroutine for hosts that reads up to 100000 ZDOs from the manager's m_objectsByID. For
        /// each ZDO with a creator above 0 whose prefab has a Piece component, it records a
        /// "server-record" observation. Health is the ZDO's s_health over the prefab's WearNTear
        /// m_health. Errors on single objects are stored, and the last one is kept.
        /// </summary>
        private IEnumerator IndexServerConstruction(VisibilityBook book) {
            serverIndex.indexing = true;
            serverIndex.error = "";
            object[] zdos = null;
            try {
                var all = Read(Read(GameType("ZDOMan"), "instance"), "m_objectsByID") as System.Collections.IDictionary;
                if (all != null) {
                    serverIndex.truncated = all.Count > 100000;
                    zdos = all.Values.Cast<object>().Take(100000).ToArray();
                }
            } catch (Exception ex) { serverIndex.error = ex.GetBaseException().Message; }
            if (zdos == null) { serverIndex.indexing = false; yield break; }
            var watch = new Stopwatch();
            watch.Start();
            int scanned = 0;
            foreach (object zdo in zdos) {
                if (book != observationBook) { serverIndex.indexing = false; yield break; }
                try {
                    long creator = Convert.ToInt64(ZdoValue(zdo, "s_creator", "GetLong", 0L));
                    if (creator > 0) {
                        int hash = Convert.ToInt32(Call(zdo, "GetPrefab"));
                        object scene = Read(GameType("ZNetScene"), "instance");
                        MethodInfo getPrefab = scene == null ? null : scene.GetType().GetMethod("GetPrefab", Flags, null, new[] { typeof(int) }, null);
                        GameObject prefab = (getPrefab == null ? null : getPrefab.Invoke(scene, new object[] { hash })) as GameObject;
                        Type pieceType = GameType("Piece");
                        Component piece = prefab && pieceType != null ? prefab.GetComponent(pieceType) : null;
                        if (piece && Call(zdo, "GetPosition") is Vector3 p) {
                            string id = ZdoId(zdo);
                            if (id != null) {
                                var o = new Observation { id = id, kind = "piece", prefab = prefab.name, name = VisibilityName(Convert.ToString(Read(piece, "m_name")), prefab.name), owner = creator.ToString(), x = p.x, y = p.y, z = p.z, source = "server-record" };
                                float max = Convert.ToSingle(Read(ComponentOf(piece, "WearNTear"), "m_health") ?? 0), health = Convert.ToSingle(ZdoValue(zdo, "s_health", "GetFloat", -1f));
                                if (max > 0 && health >= 0) o.health = Fraction(health / max);
                                book.Observe(o, UtcNow());
                            }
                        }
                    }
                } catch (Exception ex) { serverIndex.error = ex.GetBaseException().Message; }
                // Yields every 128 objects or after 2 ms of work, whichever comes first, and
                // restarts the timer after each yield.
                if (++scanned % 128 == 0 || watch.ElapsedMilliseconds >= 2) { yield return null; watch.Restart(); }
            }
            serverIndex.scanned = scanned;
            serverIndex.at = UtcNow();
            serverIndex.indexing = false;
        }

        /// <summary>
        /// Same protocol as pin imports with a 32 KB limit: a GET polls a job, and a POST queues a
        /// command after origin, token, type, size and request-id checks. A reused id is checked
        /// before queue room, so an identical retry still gets its stored result while the queue is
        /// full.
        /// </summary>
        private bool RespondVisibility(HttpListenerContext c, string origin, string localOrigin) {
            string path = c.Request.Url.AbsolutePath;
            if (path.StartsWith("/api/visibility/jobs/", StringComparison.Ordinal) && c.Request.HttpMethod == "GET") {
                if (visibilityJobs.TryGetValue(path.Substring("/api/visibility/jobs/".Length), out VisibilityJob existing)) JsonReply(c, 200, existing.Result);
                else JsonReply(c, 404, "{\"error\":\"Command not found.\"}");
                return true;
            }
            if (path != "/api/visibility/command") return false;
            if (c.Request.HttpMethod != "POST") { JsonReply(c, 405, "{\"error\":\"Use POST.\"}"); return true; }
            if (!AllowedMapOrigin(origin, localOrigin) || c.Request.Headers["X-Wayfinder-Token"] != pinToken) { JsonReply(c, 403, "{\"error\":\"Reconnect the authorized Wayfinder map.\"}"); return true; }
            if (!(c.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { JsonReply(c, 415, "{\"error\":\"JSON required.\"}"); return true; }
            if (c.Request.ContentLength64 < 1 || c.Request.ContentLength64 > 32 * 1024) { JsonReply(c, 413, "{\"error\":\"Command exceeds 32 KB.\"}"); return true; }
            Guid id;
            if (!Guid.TryParse(c.Request.Headers["X-Wayfinder-Request"], out id)) { JsonReply(c, 400, "{\"error\":\"Request ID required.\"}"); return true; }
            string body;
            using (var reader = new StreamReader(c.Request.InputStream, new UTF8Encoding(false, true))) body = reader.ReadToEnd();
            string key = id.ToString("N");
            if (visibilityJobs.TryGetValue(key, out VisibilityJob old)) { JsonReply(c, old.Body == body ? 202 : 409, old.Body == body ? old.Result : "{\"error\":\"Request ID already used.\"}"); return true; }
            if (visibilityQueue.Count >= 4) { JsonReply(c, 429, "{\"error\":\"Command queue busy.\"}"); return true; }
            if (visibilityJobs.Count >= 32) foreach (var finished in visibilityJobs.Where(p => !p.Value.Result.Contains("\"queued\"")).Take(16).Select(p => p.Key).ToArray()) visibilityJobs.TryRemove(finished, out _);
            var job = new VisibilityJob { Id = key, Body = body, Result = "{\"id\":" + Q(key) + ",\"status\":\"queued\"}" };
            if (visibilityJobs.TryAdd(key, job)) visibilityQueue.Enqueue(job);
            JsonReply(c, 202, visibilityJobs[key].Result);
            return true;
        }
        /// <summary>
        /// An empty error marks the job done; any other text marks it failed with that message.
        /// </summary>
        private void CompleteVisibilityCommand(VisibilityJob job, string error = "") {
            job.Result = "{\"id\":" + Q(job.Id) + ",\"status\":" + Q(error.Length == 0 ? "done" : "error") + ",\"error\":" + Q(error) + "}";
        }
        private void RejectVisibilityCommands(string reason) {
            VisibilityJob job;
            while (visibilityQueue.TryDequeue(out job)) CompleteVisibilityCommand(job, reason);
        }
        /// <summary>
        /// Runs one queued command per creature scan. It checks protocol, world, seed and player
        /// first, then dispatches on action, and any exception becomes the job's error text.
        /// </summary>
        private void ProcessVisibilityCommands(Component player) {
            VisibilityJob job;
            if (!visibilityQueue.TryDequeue(out job)) return;
            try {
                var command = UnityEngine.JsonUtility.FromJson<VisibilityCommand>(job.Body);
                string playerId = Convert.ToString(Call(player, "GetPlayerID"), CultureInfo.InvariantCulture);
                if (command == null || command.protocol != 1 || command.worldId != worldId || command.seed != seedName || command.playerId != playerId || string.IsNullOrEmpty(playerId) || playerId == "0") throw new InvalidOperationException("The active world or character changed. Retry in the correct world.");
                if (command.action == "saveWatches") {
                    // Up to 20 watches, each passing Valid(), with no control characters in the
                    // name and all ids distinct; the list replaces the stored watches as a whole.
                    if (command.watches == null || command.watches.Length > 20 || command.watches.Any(w => w == null || !w.Valid() || w.name.Any(char.IsControl)) || command.watches.Select(w => w.id).Distinct().Count() != command.watches.Length) throw new InvalidOperationException("Choose up to 20 valid watches: 25–400 m range and 60–3600 sec cooldown.");
                    observationBook.Watches = command.watches; observationBook.Dirty = true; SaveObservations();
                    // A failed save is reported as a command error, although the new watches stay
                    // in memory for this session.
                    if (observationError.Length > 0) throw new IOException(observationError);
                } else if (command.action == "trackBoat") {
                    // An empty or null id clears tracking; any other id must name an observed boat
                    // that has not been removed.
                    if (!string.IsNullOrEmpty(command.id) && (!observationBook.Records.TryGetValue(command.id, out Observation boat) || boat.kind != "boat" || boat.removed)) throw new InvalidOperationException("Choose an observed boat still in the world.");
                    observationBook.TrackedBoatId = command.id ?? ""; observationBook.Dirty = true; SaveObservations();
                } else if (command.action == "boatOptions") {
                    boatHudEnabled.Value = command.showBoatHud; boatDamageAlerts.Value = command.boatDamageAlerts;
                } else if (command.action == "ping") {
                    if (!VisibilityBook.InWorld(command.x, command.z)) throw new InvalidOperationException("Ping coordinates are outside the world.");
                    // Pings are limited to one every 2 seconds, and the height is taken from the
                    // player's position.
                    if (Time.unscaledTime < nextSharedPing) throw new InvalidOperationException("Wait two seconds between shared pings.");
                    object chat = Read(GameType("Chat"), "instance");
                    MethodInfo sendPing = chat == null ? null : chat.GetType().GetMethod("SendPing", Flags, null, new[] { typeof(Vector3) }, null);
                    if (sendPing == null) throw new MissingMethodException("Native game ping is unavailable.");
                    sendPing.Invoke(chat, new object[] { new Vector3(command.x, player.transform.position.y, command.z) });
                    nextSharedPing = Time.unscaledTime + 2f;
                } else if (command.action == "markResource") {
                    Observation r;
                    if (!observationBook.Records.TryGetValue(command.id ?? "", out r) || r.kind != "resource") throw new InvalidOperationException("Resource observation not found.");
                    // The record is marked as a player report and gets a change entry, then it is
                    // saved at once.
                    r.state = command.cleared ? "depleted (reported)" : "present (reported)"; r.source = "player-report"; r.changedAt = UtcNow();
                    observationBook.Change(r, "reported", r.name, "Player marked this resource " + r.state + ".", "player-report", UtcNow());
                    SaveObservations();
                } else if (command.action == "setCleared") {
                    if (!VisibilityBook.InWorld(command.x, command.z) || string.IsNullOrWhiteSpace(command.name) || command.name.Length > 100 || string.IsNullOrWhiteSpace(command.prefab) || command.prefab.Length > 120) throw new InvalidOperationException("A valid dungeon and position are required.");
                    // Coordinates are rounded half up, so reports made near the same spot share
                    // one record: x 123.4 and z −56.6 give "dungeon:<prefab>:123:-57".
                    string id = "dungeon:" + command.prefab + ":" + Math.Floor(command.x + .5) + ":" + Math.Floor(command.z + .5);
                    var r = new Observation { id = id, kind = "dungeon", prefab = command.prefab, name = AlertText(command.name), x = command.x, z = command.z, state = command.cleared ? "cleared (reported)" : "not cleared (reported)", source = "player-report" };
                    observationBook.Observe(r, UtcNow()); observationBook.Change(r, "reported", r.name, "Player marked this dungeon " + r.state + ". Visiting alone does not clear it.", "player-report", UtcNow());
                    SaveObservations();
                } else throw new InvalidOperationException("Unknown visibility action.");
                CompleteVisibilityCommand(job);
            } catch (Exception ex) { CompleteVisibilityCommand(job, ex.GetBaseException().Message); }
        }
    }
}
