/*
 * Filters incoming sightings by the alert settings and reports each kind-and-id pair only when it
 * is not already in seen. A pair stays in seen until it goes unobserved for more than 600000, so a
 * subject kept in view alerts once. Results are ordered by urgency, then by distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimWayfinder {
    [Serializable] public sealed class AlertSettings {
        public static readonly HashSet<string> Species = new HashSet<string>(StringComparer.Ordinal){"all","Boar","Deer","Wolf","Lox","Hare","Hen","Chicken","Asksvin","Bjorn","Bear","Seal"};
        public bool Valid(){ return minimumStars>=1 && minimumStars<=2 && radius>=25 && radius<=400 && Species.Contains(species??""); }
        public bool enabled=true,animals=true,raids=true,serpents=true,leviathans=true,minibosses=true,inGame=true,wildOnly=true; public int minimumStars=2,radius=200; public string species="all";
    }
    public sealed class AlertSighting { public string Id,Kind,Prefab,Name; public int Level=1; public float X,Y,Z,Distance; public bool Tamed; }
    public sealed class RareAlertDetector {
        readonly Dictionary<string,long> seen=new Dictionary<string,long>();
        public void Clear(){ seen.Clear(); }
        static bool Finite(float value){ return !float.IsNaN(value)&&!float.IsInfinity(value); }
        public List<AlertSighting> Observe(IEnumerable<AlertSighting> observations,AlertSettings settings,long now){
            foreach(var key in seen.Where(p=>now-p.Value>600000).Select(p=>p.Key).ToArray()) seen.Remove(key);
            var fresh=new List<AlertSighting>();
            // Malformed entries, including ones with non-finite coordinates or a negative
            // distance, are skipped without error.
            foreach(var r in observations){ if(r==null||string.IsNullOrEmpty(r.Id)||r.Id.Length>200||string.IsNullOrEmpty(r.Prefab)||!Finite(r.X)||!Finite(r.Y)||!Finite(r.Z)||!Finite(r.Distance)||r.Distance<0) continue;
                // Watch and boat sightings pass whenever alerts are enabled, and raids ignore the
                // radius. Animals need stars (Level minus 1) at the minimum, must be untamed if
                // wildOnly is set, and need the prefab text before the first underscore to match
                // species case-insensitively.
                var accepted=settings.enabled&&((r.Kind=="watch"||r.Kind=="boat")||(r.Kind!="raid"&&r.Distance<=settings.radius&&((r.Kind=="animal"&&settings.animals&&r.Level-1>=settings.minimumStars&&(!settings.wildOnly||!r.Tamed)&&(settings.species=="all"||string.Equals(settings.species,r.Prefab.Split('_')[0],StringComparison.OrdinalIgnoreCase)))||(r.Kind=="serpent"&&settings.serpents)||(r.Kind=="leviathan"&&settings.leviathans)||(r.Kind=="miniboss"&&settings.minibosses)))||(r.Kind=="raid"&&settings.raids));
                if(!accepted) continue; var key=r.Kind+":"+r.Id; bool known=seen.ContainsKey(key); seen[key]=now; if(!known) fresh.Add(r); }
            if(seen.Count>8192) foreach(var key in seen.OrderBy(p=>p.Value).Take(seen.Count-8192).Select(p=>p.Key).ToArray()) seen.Remove(key);
            // Order is raid, then boat, then watch, then every other kind, with the nearest first
            // within each group.
            return fresh.OrderBy(r=>r.Kind=="raid"?0:r.Kind=="boat"?1:r.Kind=="watch"?2:3).ThenBy(r=>r.Distance).ToList();
        }
    }
}
