/*
 * Checks the alert, watch, boat-damage and observation-book rules purely through what their public
 * calls return. Small factory helpers build sightings, watch rules, creatures and records with
 * defaults that pass every filter. Each test then changes one field and asserts whether an alert,
 * notice or change entry appears. Stateful objects (detectors, engines, books) are reused within a
 * test, so call order and the `now` or timestamp arguments drive cooldowns, throttles and
 * freshness. The last tests pin the validity bounds of watches and alert settings, and the
 * clamping of out-of-range config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace ValheimWayfinder.Tests {
    /// <summary>
    /// The rules the alert, watch, boat and observation jobs rest on.
    /// </summary>
    public class RuleTests {
        /// <summary>
        /// The defaults are an untamed level 3 "Boar" animal at 50 m, which alerts under the
        /// default settings. Each test overrides only the field it probes.
        /// </summary>
        static AlertSighting Sight(string kind, string id = "a", float distance = 50, int level = 3, string prefab = "Boar", bool tamed = false) {
            return new AlertSighting { Id = id, Kind = kind, Prefab = prefab, Name = prefab, Distance = distance, Level = level, Tamed = tamed };
        }
        /// <summary>
        /// Builds a new detector and new settings on every call, so no cooldown carries over
        /// between assertions. A count of exactly one means the single sighting raised an alert.
        /// </summary>
        static bool Alerts(AlertSighting sighting, Action<AlertSettings> change = null) {
            var settings = new AlertSettings();
            change?.Invoke(settings);
            return new RareAlertDetector().Observe(new[] { sighting }, settings, 0).Count == 1;
        }

        [Fact]
        public void RareAlertsFollowTheSettings() {
            Assert.True(Alerts(Sight("animal")));
            // Level 2 is below the default minimum, but lowering minimumStars to 1 lets it
            // through. Likewise 201 m is past the default radius, while raids and watches alert
            // even at 5000 m.
            Assert.False(Alerts(Sight("animal", level: 2)));
            Assert.True(Alerts(Sight("animal", level: 2), s => s.minimumStars = 1));
            Assert.False(Alerts(Sight("animal", distance: 201)));
            Assert.True(Alerts(Sight("raid", distance: 5000)));
            Assert.True(Alerts(Sight("watch", distance: 5000)));
            // The species filter "Boar" still accepts the lowercase, suffixed prefab "boar_piggy",
            // but it rejects "Deer".
            Assert.True(Alerts(Sight("animal", prefab: "boar_piggy"), s => s.species = "Boar"));
            Assert.False(Alerts(Sight("animal", prefab: "Deer"), s => s.species = "Boar"));
            Assert.False(Alerts(Sight("animal", tamed: true)));
            Assert.True(Alerts(Sight("animal", tamed: true), s => s.wildOnly = false));
            Assert.True(Alerts(Sight("serpent")) && Alerts(Sight("leviathan")) && Alerts(Sight("miniboss")));
            Assert.False(Alerts(Sight("animal"), s => s.animals = false));
            Assert.False(Alerts(Sight("raid"), s => s.raids = false));
            Assert.False(Alerts(Sight("serpent"), s => s.serpents = false));
            Assert.False(Alerts(Sight("leviathan"), s => s.leviathans = false));
            Assert.False(Alerts(Sight("miniboss"), s => s.minibosses = false));
            // With enabled off, every kind stays silent, whatever its own toggle says.
            Assert.All(new[] { "raid", "boat", "watch", "animal" }, kind => Assert.False(Alerts(Sight(kind), s => s.enabled = false)));
        }

        [Fact]
        public void RareAlertsComeOnceInOrderAndSkipBadSightings() {
            var detector = new RareAlertDetector();
            var boar = new[] { Sight("animal") };
            // All three calls share one detector. The repeat at 600000 is suppressed and the one
            // at 1200001 comes through again.
            Assert.Single(detector.Observe(boar, new AlertSettings(), 0));
            Assert.Empty(detector.Observe(boar, new AlertSettings(), 600000));
            Assert.Single(detector.Observe(boar, new AlertSettings(), 1200001));
            var fresh = new RareAlertDetector().Observe(new[] { Sight("animal", "1", 5), Sight("watch", "2", 50), Sight("serpent", "3", 3), Sight("boat", "4", 90), Sight("raid", "5", 900) }, new AlertSettings(), 0);
            // The order follows kind: raid, boat, watch, serpent, animal. Distance does not
            // reorder across kinds, since the serpent at 3 m still comes after the watch at 50 m.
            Assert.Equal(new[] { "5", "4", "2", "3", "1" }, fresh.Select(a => a.Id));
            var nan = Sight("raid", "n");
            nan.X = float.NaN;
            // An empty id, an empty prefab and a NaN coordinate each make the sighting drop out,
            // with no exception.
            Assert.Empty(new RareAlertDetector().Observe(new[] { Sight("raid", ""), Sight("raid", "p", prefab: ""), nan }, new AlertSettings(), 0));
        }

        static CustomWatch Rule(string kind = "creature", string pattern = "*", string anchor = "player") { return new CustomWatch { id = "r", name = "Rule", kind = kind, pattern = pattern, anchor = anchor, radius = 100 }; }
        static VisibilityCreature Creature(string prefab = "Greydwarf", float x = 50, int stars = 0, string id = "c") { return new VisibilityCreature { id = id, prefab = prefab, name = prefab, x = x, stars = stars }; }
        /// <summary>
        /// The engine is optional so the cooldown test can share one engine across calls. The two
        /// zeros are the origin position that creature x values are measured from, and now defaults
        /// to 10000.
        /// </summary>
        static List<AlertSighting> Evaluate(CustomWatch rule, VisibilityCreature creature = null, Observation record = null, SailingState sailing = null, CustomWatchEngine engine = null, long now = 10000) {
            return (engine ?? new CustomWatchEngine()).Evaluate(new[] { rule }, creature == null ? new VisibilityCreature[0] : new[] { creature }, record == null ? new Observation[0] : new[] { record }, 0, 0, sailing, now);
        }

        [Fact]
        public void WatchPatternsUseStarsAsWildcards() {
            // Matching ignores case and is anchored at both ends. "dwarf*" fails because Greydwarf
            // does not start with it, and "*dwarf" fails because Greydwarf_Elite does not end with
            // it.
            Func<string, string, bool> matches = (pattern, prefab) => Evaluate(Rule(pattern: pattern), Creature(prefab)).Count == 1;
            Assert.True(matches("Greyd*", "Greydwarf_Elite"));
            Assert.True(matches("GREYD*", "greydwarf"));
            Assert.True(matches("G*_*te", "Greydwarf_Elite"));
            Assert.False(matches("dwarf*", "Greydwarf"));
            Assert.False(matches("*dwarf", "Greydwarf_Elite"));
            Assert.True(matches("*r", "Draugr"));
        }

        [Fact]
        public void WatchesMeasureFromTheirAnchor() {
            var starred = Rule();
            starred.minStars = 2;
            Assert.Empty(Evaluate(starred, Creature(stars: 1)));
            // A two-star creature meets minStars 2, and the resulting alert reports Level 3, one
            // more than its stars.
            Assert.Equal(3, Evaluate(starred, Creature(stars: 2)).Single().Level);
            Assert.Empty(Evaluate(Rule(), Creature(x: 101)));
            var point = Rule(anchor: "point");
            point.x = 500;
            var alert = Evaluate(point, Creature(x: 550)).Single();
            // The point anchor at x 500 puts the creature 50 m away, well inside the radius of
            // 100. The reported Distance is still 550, measured from the origin position passed in
            // rather than from the anchor.
            Assert.Equal(("watch", "Rule · Greydwarf", 550f), (alert.Kind, alert.Name, alert.Distance));
            // A ship anchor only counts when the sailing state has its boat flag set. Without it,
            // the creature 50 m from x 500 is ignored.
            Assert.Empty(Evaluate(Rule(anchor: "ship"), Creature(x: 550), sailing: new SailingState { x = 500 }));
            Assert.Single(Evaluate(Rule(anchor: "ship"), Creature(x: 550), sailing: new SailingState { boat = true, x = 500 }));
        }

        [Fact]
        public void WatchCooldownIsPerRuleAndTarget() {
            var engine = new CustomWatchEngine();
            var rule = Rule();
            // The cooldown is given in seconds while now is in milliseconds. So 60 suppresses a
            // repeat at 59999 and allows one at 60000.
            rule.cooldown = 60;
            Assert.Single(Evaluate(rule, Creature(), engine: engine, now: 0));
            Assert.Empty(Evaluate(rule, Creature(), engine: engine, now: 59999));
            Assert.Single(Evaluate(rule, Creature(id: "d"), engine: engine, now: 59999));
            var second = Rule();
            second.id = "s";
            Assert.Single(Evaluate(second, Creature(), engine: engine, now: 59999));
            Assert.Single(Evaluate(rule, Creature(), engine: engine, now: 60000));
        }

        [Fact]
        public void RecordWatchesTakeOnlyFreshLoadedRecords() {
            // Records are last seen at 4000 and evaluated at the default now of 10000, which is
            // 6000 ms later. The rule's pattern is "Copper*", yet the Wall pieces below still fire
            // for damage, fuel and portal kinds.
            Func<string, Observation, bool> fires = (kind, record) => Evaluate(Rule(kind, "Copper*"), record: record).Count == 1;
            Func<Action<Observation>, Observation> piece = change => { var o = new Observation { id = "p", kind = "piece", name = "Wall", lastSeen = 4000 }; change(o); return o; };
            // Health 0.25 fires and 0.26 does not, with threshold left at its default.
            Assert.True(fires("baseDamage", piece(o => o.health = .25f)));
            Assert.False(fires("baseDamage", piece(o => o.health = .26f)));
            Assert.True(fires("fuelLow", piece(o => o.fuel = .2f)));
            Assert.True(fires("portalDisconnected", piece(o => o.portal = 0)));
            Assert.False(fires("portalDisconnected", piece(o => o.portal = 1)));
            Assert.True(fires("resourcePresent", new Observation { id = "r", kind = "resource", name = "Copper deposit", lastSeen = 4000 }));
            Assert.False(fires("resourcePresent", new Observation { id = "r", kind = "resource", name = "Copper deposit", state = "depleted", lastSeen = 4000 }));
            Assert.False(fires("baseDamage", piece(o => { o.health = .1f; o.source = "remembered"; })));
            // A lastSeen of 3999 is 6001 ms old and too stale. A remembered source or a removed
            // flag also blocks firing, even at 10% health.
            Assert.False(fires("baseDamage", piece(o => { o.health = .1f; o.lastSeen = 3999; })));
            Assert.False(fires("baseDamage", piece(o => { o.health = .1f; o.removed = true; })));
            var off = Rule();
            off.enabled = false;
            Assert.Empty(Evaluate(off, Creature()));
            var invalid = Rule();
            invalid.radius = 10;
            // A radius of 10 is below the valid minimum, so the invalid rule is skipped like a
            // disabled one.
            Assert.Empty(Evaluate(invalid, Creature()));
        }

        [Fact]
        public void BoatDropCountsOnlyAgainstAFreshValidReading() {
            var detector = new BoatDamageDetector();
            detector.Observe("b", .8f, 0, false);
            // The drop of 0.2 is measured from the 0.8 reading. A repeat at 6500 still reports it,
            // and a rise to 0.7 at 7000 clears it to 0.
            Assert.Equal(.2f, detector.Observe("b", .6f, 6000, false).Drop, 3);
            Assert.Equal(.2f, detector.Observe("b", .6f, 6500, false).Drop, 3);
            Assert.Equal(0, detector.Observe("b", .7f, 7000, false).Drop);
            detector.Observe("c", .8f, 0, false);
            // Device "c" gets its second reading 6001 ms after its first, which is too old to
            // compare against, so it reports no drop. Device "d" starts from a NaN reading, which
            // cannot serve as the base.
            Assert.Equal(0, detector.Observe("c", .6f, 6001, false).Drop);
            detector.Observe("d", float.NaN, 0, false);
            Assert.Equal(0, detector.Observe("d", .6f, 100, false).Drop);
            var invalid = detector.Observe("b", 2f, 7500, true);
            // A health of 2 is out of range, so it yields neither a drop nor a notice.
            Assert.Equal((0f, null), (invalid.Drop, invalid.Notice));
        }

        [Fact]
        public void BoatNoticesFollowLevelsThrottlesAndReArming() {
            var detector = new BoatDamageDetector();
            // Each step runs in order on one detector. A notice one second after another is held
            // back (0.3 at 10000), and the low notice then comes at 11000. Critical stays quiet
            // while health hovers at or near 15%, and only re-arms after health rises to 0.25. Low
            // re-arms after 0.4.
            var expected = new (float health, long at, string notice)[] {
                (1f, 0, null), (.9f, 1000, "Boat damaged · 90% (-10%)"), (.8f, 2000, null), (.8f, 5000, null), (.7f, 9000, "Boat damaged · 70% (-10%)"),
                (.3f, 10000, null), (.3f, 11000, "Low hull · 30%"), (.15f, 13000, "Critical hull · 15% (-15%)"), (.19f, 14000, null), (.15f, 16000, null),
                (.25f, 17000, null), (.15f, 19000, "Critical hull · 15% (-10%)"), (.4f, 20000, null), (.3f, 22000, "Low hull · 30% (-10%)")
            };
            Assert.All(expected, step => Assert.Equal(step.notice, detector.Observe("b", step.health, step.at, true).Notice));
            // With the last argument false, even a critical reading gives no notice.
            Assert.Null(new BoatDamageDetector().Observe("b", .1f, 0, false).Notice);
        }

        [Fact]
        public void BookLogsDiscoveryAndTheFirstMatchingChange() {
            var book = new VisibilityBook();
            book.Observe(new Observation { id = "f", kind = "fish" }, 0);
            // A fish observation adds no change entry. The helper below reads Changes[0], so the
            // newest entry sits first.
            Assert.Empty(book.Changes);
            Func<Observation, string> change = o => { int count = book.Changes.Count; book.Observe(o, 1); return book.Changes.Count > count ? book.Changes[0].detail : null; };
            Func<float, float, int, string> piece = (health, fuel, portal) => change(new Observation { id = "p", kind = "piece", health = health, fuel = fuel, portal = portal });
            Assert.StartsWith("First observed here", piece(1, .5f, 1));
            // A drop from 100% to 93% is too small to log.
            Assert.Null(piece(.93f, .5f, 1));
            // Health, fuel and portal all change here, but only the condition drop is logged, as
            // the first matching change.
            Assert.Equal("Condition dropped from 93% to 80%.", piece(.8f, .2f, 0));
            Assert.Equal("Portal connected.", piece(.8f, .2f, 1));
            // A fuel rise is not logged. Only falling to 25% or below is.
            Assert.Null(piece(.8f, .6f, 1));
            Assert.Equal("Fuel is now at or below 25%.", piece(.8f, .25f, 1));
            book.Removed("p", 2);
            book.Removed("p", 3);
            // Removing "p" twice adds a single removed entry on top of the earlier changed one.
            Assert.Equal(new[] { "removed", "changed" }, book.Changes.Take(2).Select(c => c.kind));
            Assert.Equal("Present again in a new observation.", piece(.8f, .25f, 1));
            change(new Observation { id = "r", kind = "resource" });
            Assert.Equal("Resource state: present → partly mined.", change(new Observation { id = "r", kind = "resource", state = "partly mined" }));
        }

        [Fact]
        public void BookKeepsServerRecordsInTheirPlace() {
            var book = new VisibilityBook();
            book.Observe(new Observation { id = "p", kind = "piece" }, 0);
            // A server record 5999 ms after the loaded observation does not replace it. At 6000 it
            // does.
            book.Observe(new Observation { id = "p", kind = "piece", source = "server-record" }, 5999);
            Assert.Equal("loaded", book.Records["p"].source);
            book.Observe(new Observation { id = "p", kind = "piece", source = "server-record" }, 6000);
            Assert.Equal("server-record", book.Records["p"].source);
            // After this loop the book holds p and x0 through x5998.
            for (int i = 0; i < 5999; i++) book.Observe(new Observation { id = "x" + i, kind = "piece" }, 7000 + i);
            book.Observe(new Observation { id = "new", kind = "piece", source = "server-record" }, 20000);
            Assert.False(book.Records.ContainsKey("new"));
            book.Observe(new Observation { id = "p", kind = "piece", source = "server-record" }, 20001);
            Assert.Equal(20001, book.Records["p"].lastSeen);
            book.Removed("x0", 20002);
            foreach (var id in new[] { "a", "b", "c" }) book.Observe(new Observation { id = id, kind = "piece" }, 20003);
            // Adding a, b and c removes p, x0 and x1 while x2 stays. p goes even though it was
            // seen most recently, because its source is server-record.
            Assert.Equal((false, false, false, true), (book.Records.ContainsKey("p"), book.Records.ContainsKey("x0"), book.Records.ContainsKey("x1"), book.Records.ContainsKey("x2")));
        }

        [Fact]
        public void BookRestoresOnlyItsOwnWorld() {
            var book = new VisibilityBook { WorldId = "w", Seed = "s", TrackedBoatId = "b", Watches = new[] { new CustomWatch { id = "w1", name = "Watch" } } };
            book.Observe(new Observation { id = "b", kind = "boat", health = .5f }, 0);
            book.Observe(new Observation { id = "p", kind = "piece", fuel = .5f }, 0);
            // Exports the book, round-trips it through Unity's JsonUtility and returns a fresh
            // archive on each call, so later edits to one archive do not touch another.
            Func<VisibilityArchive> archive = () => JsonUtility.FromJson<VisibilityArchive>(JsonUtility.ToJson(book.Export()));
            var copy = new VisibilityBook { WorldId = "w", Seed = "s" };
            copy.Restore(archive());
            // Restored records come back marked remembered, with their values, tracked boat and
            // watches intact.
            Assert.Equal(("remembered", .5f, "b", "w1"), (copy.Records["b"].source, copy.Records["b"].health, copy.TrackedBoatId, copy.Watches.Single().id));
            var other = new VisibilityBook { WorldId = "v", Seed = "s" };
            other.Observe(new Observation { id = "q", kind = "piece" }, 0);
            // An archive from world "w" is refused by book "v", and the book keeps its own record
            // "q".
            Assert.Throws<InvalidOperationException>(() => other.Restore(archive()));
            Assert.Equal(new[] { "q" }, other.Records.Keys);
            var changed = archive();
            changed.records.Add(new Observation { id = "u", kind = "ufo" });
            changed.records.Single(r => r.id == "b").kind = "piece";
            changed.records.Single(r => r.id == "b").health = 2;
            changed.records.Single(r => r.id == "p").fuel = -3;
            changed.watches = changed.watches.Append(new CustomWatch { id = "", name = "Bad" }).ToArray();
            copy.Restore(changed);
            // The unknown kind "ufo" is dropped. Out-of-range health and fuel become -1, and the
            // tracked boat is cleared once "b" is no longer a boat. One invalid watch empties the
            // whole watch list, including the valid one.
            Assert.Equal((false, -1f, -1f, "", 0), (copy.Records.ContainsKey("u"), copy.Records["b"].health, copy.Records["p"].fuel, copy.TrackedBoatId, copy.Watches.Length));
        }

        [Fact]
        public void WatchesAreValidWithinTheirBounds() {
            Func<Action<CustomWatch>, bool> valid = change => { var w = new CustomWatch { id = "w", name = "Watch" }; change(w); return w.Valid(); };
            // These two cases sit exactly on the bounds: radius 25 to 400, cooldown 60 to 3600,
            // minStars 0 to 20, threshold 0 to 1 and coordinates within ±10500. Patterns allow
            // spaces, underscores, digits and stars.
            Assert.True(valid(w => { w.radius = 25; w.cooldown = 60; w.minStars = 20; w.threshold = 1; w.x = 10500; w.kind = "fuelLow"; w.anchor = "point"; }));
            Assert.True(valid(w => { w.radius = 400; w.cooldown = 3600; w.minStars = 0; w.threshold = 0; w.z = -10500; w.pattern = "Grey dwarf_*1"; w.anchor = "ship"; }));
            // Each change steps just past one bound. A hyphen in the pattern, an unknown kind or
            // anchor, and an over-long or blank id or name are also rejected.
            Assert.All(new Action<CustomWatch>[] {
                w => w.radius = 24, w => w.radius = 401, w => w.cooldown = 59, w => w.cooldown = 3601, w => w.minStars = -1, w => w.minStars = 21,
                w => w.threshold = 1.01f, w => w.threshold = float.NaN, w => w.x = 10501, w => w.pattern = "Grey-dwarf", w => w.pattern = new string('a', 101),
                w => w.kind = "boss", w => w.anchor = "base", w => w.id = " ", w => w.id = new string('i', 65), w => w.name = "", w => w.name = new string('n', 81)
            }, change => Assert.False(valid(change)));
        }

        [Fact]
        public void AlertSettingsAreValidWithinTheirBounds() {
            Func<int, int, string, bool> valid = (stars, radius, species) => new AlertSettings { minimumStars = stars, radius = radius, species = species }.Valid();
            Assert.True(valid(1, 25, "Seal") && valid(2, 400, "all"));
            // minimumStars must be 1 or 2 and radius 25 to 400, and species must be a known name
            // or "all". A null species is invalid.
            Assert.False(valid(0, 200, "all") || valid(3, 200, "all") || valid(2, 24, "all") || valid(2, 401, "all") || valid(2, 200, "Moose") || valid(2, 200, null));
        }

        [Fact]
        public void OutOfRangeAlertConfigIsClamped() {
            // The config asks for 5 stars, 1000 m and an unknown species. The settings read back
            // through the alerts API are clamped to 2, 400 and "all".
            using var game = new Game(Game.Example(), "[Alerts]\nMinimumStars = 5\nRadiusMeters = 1000\nAnimalSpecies = Moose\n");
            var settings = game.Get("/api/alerts")["settings"];
            Assert.Equal((2, 400, "all"), ((int)settings["minimumStars"], (int)settings["radius"], (string)settings["species"]));
        }
    }
}
