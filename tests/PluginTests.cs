using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using StbImageSharp;
using UnityEngine;
using Xunit;

namespace ValheimWayfinder.Tests {
    /// <summary>
    /// One test a job, through the plugin in the stand-in world.
    /// </summary>
    public class PluginTests {
        /// <summary>
        /// The records of one visibility feed, by id.
        /// </summary>
        static JObject Records(JToken feed) { return new JObject(feed["records"].Select(r => new JProperty((string)r["id"], r))); }
        /// <summary>
        /// Fetches the feed again on every call, so a test that changes the world and calls this
        /// again sees the new records.
        /// </summary>
        static JObject Records(Game game) { return Records(game.Get("/api/visibility")); }
        /// <summary>
        /// Tests that use Single on this list depend on exactly one event of that kind being
        /// present.
        /// </summary>
        static JArray Events(Game game) { return (JArray)game.Get("/api/alerts")["events"]; }

        /// <summary>
        /// A world with only "world" and no player entry, so the bridge is up but not connected. A
        /// second Start has to find the port already taken, log that it cannot start its bridge
        /// without throwing, and still leave its object alive; the test then destroys that object
        /// itself.
        /// </summary>
        [Fact]
        public void StartServesTheStateAndSurvivesABusyPort() {
            using var game = new Game(new JObject { ["world"] = new JObject { ["uid"] = 1, ["name"] = "Menu", ["seed"] = "menu" } });
            var state = game.Get("/api/state");
            Assert.False((bool)state["connected"]);
            // The token is exactly 32 lowercase hex characters; later tests send it back as
            // X-Wayfinder-Token.
            Assert.Matches("^[0-9a-f]{32}$", (string)state["pinWriteToken"]);
            var second = game.Start();
            game.Frames(1);
            Assert.Contains("Cannot start local bridge", game.Output);
            Assert.DoesNotContain("Exception", game.Output);
            // The bool cast on a Unity object is true only while the object is not destroyed, so
            // the second instance survived the failed bind.
            Assert.True((bool)second);
            UnityEngine.Object.Destroy(second);
        }

        [Fact]
        public void StateTellsTheWorldAndThePlayer() {
            using var game = new Game(Game.Example());
            var state = game.Get("/api/state");
            Assert.True((bool)state["connected"]);
            // worldId is the uid as text, not a number.
            Assert.Equal(game.World["world"]["uid"].ToString(), (string)state["worldId"]);
            Assert.Equal(("Midgard", "HHcLC5acQt", "Ragna", "Meadows", "4711"), ((string)state["world"], (string)state["seed"], (string)state["name"], (string)state["biome"], (string)state["playerId"]));
            // Coordinates and heading come from the example player: x 1500, z 300, heading 90.
            Assert.Equal((1500f, 300f, 90f), ((float)state["x"], (float)state["z"], (float)state["heading"]));
        }

        [Fact]
        public void TerrainImageFollowsTheIslands() {
            using var game = new Game(Game.Example());
            Assert.Equal(HttpStatusCode.NotFound, game.Send(HttpMethod.Get, "/api/map.png").StatusCode);
            for (int i = 0; i < 2000 && !(bool)game.Get("/api/state")["mapReady"]; i++) game.Frames(1);
            var image = ImageResult.FromMemory(game.Send(HttpMethod.Get, "/api/map.png").Content.ReadAsByteArrayAsync().Result, ColorComponents.RedGreenBlue);
            Assert.Equal((512, 512), (image.Width, image.Height));
            // The 512-pixel image spans -10500 to 10500 on both axes, with x left to right and z
            // top to bottom. For (-3500, 2800): column (1 - 1/3) / 2 × 512 = 170.7, giving 170;
            // row (1 - 2800/10500) / 2 × 512 = 187.7, giving 187; the byte offset is (187 × 512 +
            // 170) × 3.
            Func<double, double, byte[]> pixel = (x, z) => image.Data.Skip(((int)((1 - z / 10500) / 2 * 512) * 512 + (int)((x / 10500 + 1) / 2 * 512)) * 3).Take(3).ToArray();
            // The mountain island lies north-west: Mountain's colour, shaded by altitude.
            var mountain = pixel(-3500, 2800);
            // The red channel over 204 gives the shading factor, which must lie between 0.88 and
            // 1.07. Green and blue must be 209 and 196 scaled by that same factor, within 2, so
            // one shading applies to all three channels.
            double shade = mountain[0] / 204.0;
            Assert.InRange(shade, 0.88, 1.07);
            Assert.InRange(mountain[1], 209 * shade - 2, 209 * shade + 2);
            Assert.InRange(mountain[2], 196 * shade - 2, 196 * shade + 2);
            // This point lies off every island, so it is Ocean with no relief and must be one
            // exact colour.
            Assert.Equal(new byte[] { 24, 57, 70 }, pixel(7000, -7000));
        }

        [Fact]
        public void PointsOfInterestListTheLocations() {
            using var game = new Game(Game.Example());
            var locations = game.Get("/api/pois")["locations"];
            Assert.Equal(4, locations.Count());
            // placed is false for this one, and the feed still lists it; the float comparisons
            // need exact whole-metre values.
            Assert.Contains(locations, l => (string)l["prefab"] == "Crypt2" && (float)l["x"] == 2500 && (float)l["z"] == -1300 && !(bool)l["placed"]);
        }

        [Fact]
        public void CreaturesWithin400MetresAreListed() {
            // Neck stands at z 710, 410 m north of the player at (1500, 300), just past the 400 m
            // limit. The dead Deer is only about 14 m away but must be left out because it is
            // dead.
            var world = Game.Example();
            ((JArray)world["creatures"]).Add(JObject.Parse("{'zdo':16,'prefab':'Neck','name':'Neck','x':1500,'z':710}"));
            ((JArray)world["creatures"]).Add(JObject.Parse("{'zdo':17,'prefab':'Deer','name':'Deer','x':1510,'z':310,'dead':true}"));
            using var game = new Game(world);
            var entities = game.Get("/api/entities")["entities"];
            // Ordered by prefab name so the check does not depend on the feed's order.
            Assert.Equal(new[] { "Boar", "Greydwarf", "Serpent", "Wolf" }, entities.Select(e => (string)e["prefab"]).OrderBy(p => p));
            var wolf = entities.Single(e => (string)e["prefab"] == "Wolf");
            Assert.Equal((3, true, true), ((int)wolf["level"], (bool)wolf["tamed"], (bool)wolf["animal"]));
        }

        [Fact]
        public void OreIsListedUntilDepleted() {
            // Both sections of the tin rock are at 0, so MineRock5.AllDestroyed is true. The rock
            // drops out of /api/resources yet keeps a record marked depleted.
            var world = Game.Example();
            ((JArray)world["rocks"]).Add(JObject.Parse("{'zdo':61,'prefab':'MineRock_Tin','x':1450,'z':250,'sections':[0,0]}"));
            using var game = new Game(world);
            var resources = game.Get("/api/resources")["resources"];
            Assert.Equal("Copper deposit", (string)resources.Single()["name"]);
            var records = Records(game);
            // Record ids are "zdo:" plus the ZDOID text, and WorldFile gives every object the user
            // ID 1, so zdo 61 becomes "zdo:1:61".
            Assert.Equal(("depleted", "partly mined"), ((string)records["zdo:1:61"]["state"], (string)records["zdo:1:60"]["state"]));
        }

        [Fact]
        public void RareAlertsComeOncePerTargetAndForRaids() {
            // The world starts with no raid, a leviathan marked left, only the Boar and Wolf
            // entries, and an extra level-2 Boar about 28 m from the player. Across 30 frames it
            // must yield exactly one event and one in-game centre message, so the alert does not
            // repeat while the boar stays in range.
            var world = Game.Example();
            var raid = world["raid"];
            world.Remove("raid"); world["leviathans"][0]["left"] = true;
            world["creatures"] = new JArray(world["creatures"].Where(c => new[] { "Boar", "Wolf" }.Contains((string)c["prefab"])));
            ((JArray)world["creatures"]).Add(JObject.Parse("{'zdo':16,'prefab':'Boar','name':'Boar','level':2,'x':1520,'z':320,'faction':'AnimalsVeg'}"));
            using var game = new Game(world);
            game.Frames(30);
            // Level 2 is shown as "2★" in front of the name.
            Assert.Equal("2★ Boar", (string)Events(game).Single()["title"]);
            Assert.Single(game.Output.Split('\n'), line => line.StartsWith("[Center] Wayfinder: 2★ Boar nearby · 100 m"));
            // The earlier file had no raid, so Apply builds a new RandomEvent. Two frames later
            // the raid must be the first entry in the events list.
            world["raid"] = raid;
            game.Apply();
            game.Frames(2);
            Assert.Equal("raid", (string)Events(game)[0]["kind"]);
            Assert.Equal("The ground is shaking", (string)game.Get("/api/alerts")["raid"]["name"]);
        }

        [Fact]
        public void AlertPreferencesAreSavedOrRefused() {
            // The request id is posted with dashes and reported back without them. After one frame
            // the settings are stored whole and RadiusMeters is written to the config file.
            using var game = new Game(Game.Example());
            var settings = JObject.Parse("{'enabled':true,'animals':true,'raids':true,'serpents':false,'leviathans':true,'minibosses':true,'inGame':true,'wildOnly':true,'minimumStars':1,'radius':300,'species':'Boar'}");
            var answer = game.Post("/api/alerts/settings", game.Body(new JObject { ["settings"] = settings }), "11111111-2222-3333-4444-555555555555");
            Assert.Equal(HttpStatusCode.Accepted, answer.StatusCode);
            Assert.Contains("\"queued\"", answer.Content.ReadAsStringAsync().Result);
            game.Frames(1);
            var alerts = game.Get("/api/alerts");
            Assert.Equal(("11111111222233334444555555555555", ""), ((string)alerts["lastRequest"], (string)alerts["settingsError"]));
            Assert.True(JToken.DeepEquals(settings, alerts["settings"]));
            Assert.Contains("RadiusMeters = 300", File.ReadAllText(game.ConfigFile));
            // A radius of 10 is refused. The error says nothing was saved and the radius stays at
            // 300, so a bad set changes none of the settings.
            settings["radius"] = 10;
            game.Post("/api/alerts/settings", game.Body(new JObject { ["settings"] = settings }), Guid.NewGuid().ToString());
            game.Frames(1);
            alerts = game.Get("/api/alerts");
            Assert.Contains("Nothing was saved", (string)alerts["settingsError"]);
            Assert.Equal(300, (int)alerts["settings"]["radius"]);
        }

        [Fact]
        public void PinImportAddsNewPinsOnce() {
            // Of the two pins, one is added and one is skipped. The added pin gets the "[WF] "
            // prefix, the Icon3 type for "point" and save set to true.
            using var game = new Game(Game.Example());
            var batch = game.Body(JObject.Parse("{'pins':[{'name':'Copper','type':'resource','position':[1380.4,420.2]},{'name':'Boar den','type':'point','position':[1600,380]}]}"));
            string id = Guid.NewGuid().ToString("N");
            game.Post("/api/pins/import", batch, id);
            game.Frames(1);
            var job = game.Get("/api/pins/jobs/" + id);
            Assert.Equal(("done", 1, 1), ((string)job["status"], (int)job["added"], (int)job["skipped"]));
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "[WF] Boar den" && p.m_type == Minimap.PinType.Icon3 && p.m_save);
            // Posting the same id and body again returns the finished job with status done,
            // without running it again.
            var again = game.Post("/api/pins/import", batch, id);
            Assert.Equal((HttpStatusCode.Accepted, "done"), (again.StatusCode, (string)JObject.Parse(again.Content.ReadAsStringAsync().Result)["status"]));
            batch["pins"][1]["name"] = "Other";
            // The same id with a different body is a conflict rather than a new job.
            Assert.Equal(HttpStatusCode.Conflict, game.Post("/api/pins/import", batch, id).StatusCode);
            int pins = Minimap.instance.m_pins.Count;
            // A blank name in the first pin makes the whole batch fail. The pin count stays as it
            // was, so no pin from that batch is added.
            batch["pins"][0]["name"] = " ";
            id = Guid.NewGuid().ToString("N");
            game.Post("/api/pins/import", batch, id);
            game.Frames(1);
            Assert.Equal("error", (string)game.Get("/api/pins/jobs/" + id)["status"]);
            Assert.Equal(pins, Minimap.instance.m_pins.Count);
        }

        [Fact]
        public void VisibilityFeedRecordsTheBaseCrewAndSailing() {
            using var game = new Game(Game.Example());
            var feed = game.Get("/api/visibility");
            var records = Records(feed);
            // Health is a fraction: the stored health divided by maxHealth.
            Assert.Equal(0.6f, (float)records["zdo:1:20"]["health"]);
            // Burning and portal are reported as 1 or 0 rather than as JSON booleans.
            Assert.Equal((0.6f, 1), ((float)records["zdo:1:21"]["fuel"], (int)records["zdo:1:21"]["burning"]));
            Assert.Equal(1, (int)records["zdo:1:22"]["portal"]);
            Assert.Equal(("boat", true), ((string)records["zdo:1:30"]["kind"], (bool)records["zdo:1:30"]["aboard"]));
            Assert.Equal("Grave: Sigrid", (string)records["zdo:1:40"]["name"]);
            Assert.Equal(("fish", "Perch", 2), ((string)records["zdo:1:50"]["kind"], (string)records["zdo:1:50"]["name"], (int)records["zdo:1:50"]["quality"]));
            // The local player comes first as "you". The other player follows under its ZDOID text
            // "1:2", sourced from the public position the server shares.
            Assert.Equal(new[] { "you", "1:2" }, feed["crew"].Select(c => (string)c["id"]));
            Assert.Equal(("server-public", 0.55f), ((string)feed["crew"][1]["source"], (float)feed["crew"][1]["health"]));
            var sailing = feed["sailing"];
            // Wind is known here because the example sets a wind vector and intensity. boatId
            // names the boat the player is aboard.
            Assert.Equal((true, 0.6f, 0.55f, "zdo:1:30", "Half"), ((bool)sailing["windKnown"], (float)sailing["windX"], (float)sailing["intensity"], (string)sailing["boatId"], (string)sailing["speedSetting"]));
        }

        [Fact]
        public void VisibilityCommandsAreCarriedOut() {
            using var game = new Game(Game.Example());
            var watch = JObject.Parse("{'id':'w1','name':'Greys','pattern':'Greyd*'}");
            Assert.Equal("done", (string)game.Command(new JObject { ["action"] = "saveWatches", ["watches"] = new JArray(watch) })["status"]);
            Assert.Equal("w1", (string)game.Get("/api/visibility")["watches"].Single()["id"]);
            // zdo 99 names no boat, so tracking is refused with a message instead of failing.
            Assert.Equal("Choose an observed boat still in the world.", (string)game.Command(JObject.Parse("{'action':'trackBoat','id':'zdo:1:99'}"))["error"]);
            Assert.Equal("done", (string)game.Command(JObject.Parse("{'action':'boatOptions','showBoatHud':false,'boatDamageAlerts':true}"))["status"]);
            Assert.Contains("HullDisplay = False", File.ReadAllText(game.ConfigFile));
            Assert.Equal("done", (string)game.Command(JObject.Parse("{'action':'ping','x':1550,'z':330}"))["status"]);
            // A second ping within two seconds is refused, so only the ping at x 1550 shows up in
            // the feed.
            Assert.Equal("Wait two seconds between shared pings.", (string)game.Command(JObject.Parse("{'action':'ping','x':1560,'z':330}"))["error"]);
            Assert.Contains(game.Get("/api/visibility")["pings"], p => (string)p["name"] == "Ragna" && (float)p["x"] == 1550);
            Assert.Equal("done", (string)game.Command(JObject.Parse("{'action':'markResource','id':'zdo:1:60','cleared':true}"))["status"]);
            Assert.Equal("depleted (reported)", (string)Records(game)["zdo:1:60"]["state"]);
            // Coordinates 2500.4 and -1299.6 end up in the key as 2500 and -1300, rounded to the
            // nearest metre, so the report matches the Crypt2 location listed at (2500, -1300).
            game.Command(JObject.Parse("{'action':'setCleared','name':'Burial chamber','prefab':'Crypt2','x':2500.4,'z':-1299.6,'cleared':true}"));
            Assert.Equal("cleared (reported)", (string)Records(game)["dungeon:Crypt2:2500:-1300"]["state"]);
            Assert.Equal("Unknown visibility action.", (string)game.Command(JObject.Parse("{'action':'fly'}"))["error"]);
        }

        [Fact]
        public void CustomWatchAlertsWithinItsRadius() {
            // Both watches match Greydwarf, but only the one with the 200 m radius fires. The
            // Greydwarf therefore lies between 100 and 200 m from the player.
            using var game = new Game(Game.Example());
            game.Command(new JObject { ["action"] = "saveWatches", ["watches"] = JArray.Parse("[{'id':'near','name':'Near','pattern':'Greyd*','radius':200},{'id':'far','name':'Tight','pattern':'Greyd*','radius':100}]") });
            game.Frames(2);
            Assert.Equal("Near · Greydwarf", (string)Events(game).Single(e => (string)e["kind"] == "watch")["title"]);
        }

        [Fact]
        public void BoatPanelShowsTheHullAndDamageAlerts() {
            using var game = new Game(Game.Example());
            // The panel draws only while a boat is aboard; with the example boat at 80% hull these
            // are the only texts drawn.
            Assert.Equal(new[] { "Karve · Aboard", "Hull 80%" }, GUI.Drawn.Where(d => d.Text != null).Select(d => d.Text));
            // A health of 250 reads as 25%, which puts the boat's maxHealth at 1000. The drop from
            // 80% shows as -55%.
            game.World["boats"][0]["health"] = 250;
            game.Apply();
            game.Frames(2);
            Assert.Equal("Karve · Low hull · 25% (-55%)", (string)Events(game).Single(e => (string)e["kind"] == "boat")["title"]);
        }

        [Fact]
        public void ArchiveRestoresRecordsWatchesAndTheTrackedBoat() {
            using var game = new Game(Game.Example());
            // The player then moves far off, leaves the boat and stops hosting before the restart.
            // The old records can then only come from what was saved, marked "remembered",
            // together with the watches and the tracked boat.
            game.Command(JObject.Parse("{'action':'trackBoat','id':'zdo:1:30'}"));
            game.Command(new JObject { ["action"] = "saveWatches", ["watches"] = JArray.Parse("[{'id':'w1','name':'Greys','pattern':'Greyd*'}]") });
            game.World["player"]["x"] = -3000; game.World["player"]["z"] = 2500; game.World["boats"][0]["aboard"] = false; game.World["hosting"] = false;
            game.Apply();
            game.Restart();
            game.Frames(2);
            var feed = game.Get("/api/visibility");
            var records = Records(feed);
            Assert.All(new[] { "zdo:1:20", "zdo:1:30", "zdo:1:60" }, id => Assert.Equal("remembered", (string)records[id]["source"]));
            Assert.Equal(("w1", "zdo:1:30"), ((string)feed["watches"].Single()["id"], (string)feed["trackedBoatId"]));
        }

        [Fact]
        public void DestroyedPieceIsMarkedRemoved() {
            using var game = new Game(Game.Example());
            // Dropping zdo 20 from the file makes Apply destroy it through ZDOMan.DestroyZDO,
            // which raises m_onZDODestroyed. The record stays, marked removed, and a "removed"
            // change is logged.
            game.World["pieces"] = new JArray(game.World["pieces"].Where(p => (int)p["zdo"] != 20));
            game.Apply();
            game.Frames(2);
            var feed = game.Get("/api/visibility");
            var workbench = Records(feed)["zdo:1:20"];
            Assert.Equal((true, "removed"), ((bool)workbench["removed"], (string)workbench["state"]));
            Assert.Contains(feed["changes"], c => (string)c["subjectId"] == "zdo:1:20" && (string)c["kind"] == "removed");
        }

        [Fact]
        public void HostIndexesServerRecords() {
            using var game = new Game(Game.Example());
            game.Frames(2);
            var chest = Records(game)["zdo:1:23"];
            // The example world hosts, and the chest is expected from the server's records. Its
            // name comes from the Piece on the prefab that WorldFile registers, and 0.75 is its
            // stored health over maxHealth.
            Assert.Equal(("server-record", "Chest", 0.75f), ((string)chest["source"], (string)chest["name"], (float)chest["health"]));
        }

        [Fact]
        public void LeavingTheWorldDisconnectsAndRefusesImports() {
            using var game = new Game(Game.Example());
            var batch = game.Body(JObject.Parse("{'pins':[{'name':'Camp','type':'base','position':[10,10]}]}"));
            // Without a player entry, Player.m_localPlayer becomes null. The state turns
            // disconnected, and an import posted afterwards ends in error instead of adding pins.
            game.World.Remove("player");
            game.Apply();
            string id = Guid.NewGuid().ToString("N");
            game.Post("/api/pins/import", batch, id);
            game.Frames(1);
            Assert.False((bool)game.Get("/api/state")["connected"]);
            Assert.Equal("error", (string)game.Get("/api/pins/jobs/" + id)["status"]);
        }

        [Fact]
        public void MapPageIsServed() {
            using var game = new Game(Game.Example());
            var page = game.Send(HttpMethod.Get, "/");
            Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType.ToString());
            Assert.Contains("/api/state", page.Content.ReadAsStringAsync().Result);
            // Only the page itself is served; a path to a source file gives 404.
            Assert.Equal(HttpStatusCode.NotFound, game.Send(HttpMethod.Get, "/Plugin.cs").StatusCode);
        }

        [Fact]
        public void RequestsAreGuarded() {
            using var game = new Game(Game.Example());
            string token = (string)game.Get("/api/state")["pinWriteToken"], origin = "http://127.0.0.1:" + game.Port;
            // Each call sends a POST to the settings endpoint, with the origin, token, content
            // type, request id and body given as arguments. Each assertion below changes one of
            // these from a valid request, so each status points to one check.
            Func<string, string, string, string, byte[], HttpStatusCode> post = (from, key, type, id, body) => game.Send(HttpMethod.Post, "/api/alerts/settings", null, r => {
                r.Headers.Add("Origin", from); if (key != null) r.Headers.Add("X-Wayfinder-Token", key); if (id != null) r.Headers.Add("X-Wayfinder-Request", id);
                r.Content = new ByteArrayContent(body); r.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
            }).StatusCode;
            // empty is the body "{}". latin1 puts a lone 0xf6 byte inside braces, which is not
            // valid UTF-8, and that ends in a 500 rather than a 400.
            byte[] empty = { (byte)'{', (byte)'}' }, latin1 = { (byte)'{', 0xf6, (byte)'}' };
            Assert.Equal(HttpStatusCode.Forbidden, post("https://elsewhere.example", token, "application/json", Guid.NewGuid().ToString(), empty));
            Assert.Equal(HttpStatusCode.Forbidden, post(origin, null, "application/json", Guid.NewGuid().ToString(), empty));
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, post(origin, token, "text/plain", Guid.NewGuid().ToString(), empty));
            Assert.Equal(HttpStatusCode.BadRequest, post(origin, token, "application/json", null, empty));
            Assert.Equal(HttpStatusCode.InternalServerError, post(origin, token, "application/json", Guid.NewGuid().ToString(), latin1));
            // The import endpoint accepts POST, so a GET is refused with 405 rather than 404.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, game.Send(HttpMethod.Get, "/api/pins/import").StatusCode);
            var options = game.Send(HttpMethod.Options, "/api/pins/import", null, r => r.Headers.Add("Origin", origin));
            // A preflight from the plugin's own origin gets 204 and must list exactly these three
            // request headers.
            Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
            Assert.Equal("Content-Type, X-Wayfinder-Token, X-Wayfinder-Request", options.Headers.GetValues("Access-Control-Allow-Headers").Single());
            // Another Host never reaches the plugin: the listener, bound to 127.0.0.1, refuses it.
            Assert.Equal(HttpStatusCode.NotFound, game.Send(HttpMethod.Get, "/api/state", null, r => r.Headers.Host = "localhost:" + game.Port).StatusCode);
        }
    }
}
