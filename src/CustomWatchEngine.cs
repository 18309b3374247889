/*
 * Evaluates user-defined watch rules against visible creatures and recently loaded records, and
 * returns in-range sightings. The last map keeps a firing time per rule and subject to enforce
 * each rule's cooldown, and it is trimmed to 8192 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimWayfinder {
    public sealed class CustomWatchEngine { readonly Dictionary<string,long> last=new Dictionary<string,long>(); int sequence;
        /// <summary>
        /// Case-insensitive glob with * as the wildcard: the first piece must start the value, and
        /// the last must end it unless the pattern ends in *. For example, "Troll*" matches
        /// "Troll_Boss"; with no *, the value must equal the pattern, and a null pattern matches
        /// all.
        /// </summary>
        static bool Matches(string pattern,string value){ var parts=(pattern??"*").Split('*'); int start=0; for(int i=0;i<parts.Length;i++){ if(parts[i].Length==0)continue; var index=i>0&&i==parts.Length-1?(value??"").LastIndexOf(parts[i],StringComparison.OrdinalIgnoreCase):(value??"").IndexOf(parts[i],start,StringComparison.OrdinalIgnoreCase); if(index<start||(i==0&&!string.IsNullOrEmpty(parts[i])&&index!=0))return false; start=index+parts[i].Length; } return parts[parts.Length-1].Length==0||start==(value??"").Length; }
        public void Clear(){ last.Clear(); }
        public List<AlertSighting> Evaluate(CustomWatch[] rules,IEnumerable<VisibilityCreature> creatures,IEnumerable<Observation> records,float playerX,float playerZ,SailingState sailing,long now){ var result=new List<AlertSighting>(); foreach(var rule in (rules??Array.Empty<CustomWatch>()).Where(r=>r!=null&&r.enabled&&r.Valid()))
            { if(rule.anchor=="ship"&&(sailing==null||!sailing.boat))continue; float gx=rule.anchor=="point"?rule.x:rule.anchor=="ship"?sailing.x:playerX, gz=rule.anchor=="point"?rule.z:rule.anchor=="ship"?sailing.z:playerZ; var matched=new List<AlertSighting>();
              // Non-creature kinds consider only records that are not removed, have source
              // "loaded" and were seen within 6000 of now. A health or fuel of -1 never passes the
              // threshold test.
              if(rule.kind=="creature"){foreach(var c in creatures)if(c.stars>=rule.minStars&&Matches(rule.pattern,c.prefab))matched.Add(new AlertSighting{Id=c.id,Name=c.name,Prefab=c.prefab,X=c.x,Y=c.y,Z=c.z,Level=c.stars+1});}
              else foreach(var r in records.Where(r=>!r.removed&&r.source=="loaded"&&now-r.lastSeen<=6000))if(rule.kind=="baseDamage"?r.kind=="piece"&&r.health>=0&&r.health<=rule.threshold:rule.kind=="fuelLow"?r.kind=="piece"&&r.fuel>=0&&r.fuel<=rule.threshold:rule.kind=="portalDisconnected"?r.kind=="piece"&&r.portal==0:rule.kind=="resourcePresent"&&r.kind=="resource"&&r.state!="depleted"&&Matches(rule.pattern,r.name))matched.Add(new AlertSighting{Id=r.id,Name=r.name,Prefab=r.prefab,X=r.x,Y=r.y,Z=r.z});
              // Range is measured from the rule's anchor, but the reported Distance is from the
              // player. The Id is rewritten with a counter so each firing stays distinct
              // downstream.
              foreach(var m in matched){ float dx=m.X-gx,dz=m.Z-gz;if(dx*dx+dz*dz>rule.radius*rule.radius)continue;var key=rule.id+":"+m.Id;long before;if(last.TryGetValue(key,out before)&&now-before<rule.cooldown*1000L)continue;last[key]=now;m.Id="watch:"+rule.id+":"+(++sequence);m.Kind="watch";m.Name=rule.name+" · "+m.Name;dx=m.X-playerX;dz=m.Z-playerZ;m.Distance=(float)Math.Sqrt(dx*dx+dz*dz);result.Add(m); } }
            if(last.Count>8192)foreach(var key in last.OrderBy(p=>p.Value).Take(last.Count-8192).Select(p=>p.Key).ToArray())last.Remove(key);
            return result; }
    }
}
