/*
 * Tracks 0-to-1 hull health per boat id and reports recent damage plus throttled notice text. Each
 * id keeps a State between Observe calls, and the table is trimmed to the 512 ids read most
 * recently.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimWayfinder {
    public sealed class BoatDamageReading { public float Drop; public long DamageAt; public string Notice; }
    public sealed class BoatDamageDetector {
        readonly Dictionary<string,State> states = new Dictionary<string,State>();
        public void Clear(){ states.Clear(); }
        public BoatDamageReading Observe(string id, float health, long now, bool notify){
            State s; if(!states.TryGetValue(id,out s)) states[id]=s=new State();
            var valid = !float.IsNaN(health) && !float.IsInfinity(health) && health>=0 && health<=1;
            // A drop counts only against a valid previous reading taken no more than 6000 earlier.
            // A stored -1 or a backward clock gives 0.
            var drop = valid && s.Health>=0 && now>=s.At && now-s.At<=6000 ? s.Health-health : 0;
            if(valid && s.Health>=0 && health>s.Health+.005f){ s.Drop=0; s.DamageAt=0; }
            if(drop>=.005f){ s.Drop=drop; s.DamageAt=now; }
            var level = valid ? health<=.15f ? 2 : health<=.3f ? 1 : 0 : 0;
            string notice = null;
            // A notice fires when the warning level rises and 2000 has passed, or on a fresh drop
            // after 8000. For example, .40 falling to .28 gives "Low hull · 28% (-12%)".
            if(valid && notify && ((level>s.Warned && (now-s.NoticeAt)>=2000) || (drop>=.005f && now-s.NoticeAt>=8000))){
                notice = (level==2?"Critical hull":level==1?"Low hull":"Boat damaged")+" · "+Math.Round(health*100)+"%"+(drop>=.005f?" (-"+Math.Round(drop*100)+"%)":"");
                s.NoticeAt=now; s.Warned=level;
            }
            // Warned steps down only above .2 and above .35, so health hovering near a threshold
            // does not repeat the warning.
            if(valid && health>.2f && s.Warned==2) s.Warned=1;
            if(valid && health>.35f) s.Warned=0;
            s.Health = valid ? health : -1f; s.At=now;
            if(states.Count>512) foreach(var key in states.OrderBy(p=>p.Value.At).Take(states.Count-512).Select(p=>p.Key).ToArray()) states.Remove(key);
            return new BoatDamageReading { Drop=valid ? s.Drop : 0, DamageAt=valid ? s.DamageAt : 0, Notice=notice };
        }
        sealed class State { public float Health=-1f,Drop; public long At,NoticeAt=-8000,DamageAt; public int Warned; }
    }
}
