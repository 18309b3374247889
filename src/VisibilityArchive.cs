/*
 * Keeps the current world's observed objects and a newest-first change log, and converts both to
 * and from a serializable archive. Observe merges each reading with the stored one and logs
 * notable differences. Removed marks confirmed deletions, and Restore validates an archive for the
 * same world and sanitizes it. Observe and Change raise Dirty, and Restore clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimWayfinder {
    [Serializable] public sealed class VisibilityArchive { public string worldId, seed; public int protocol=1; public string trackedBoatId=""; public List<Observation> records=new List<Observation>(); public List<WorldChange> changes=new List<WorldChange>(); public CustomWatch[] watches=Array.Empty<CustomWatch>(); }
    public sealed class VisibilityBook {
        public string WorldId, Seed; public readonly Dictionary<string,Observation> Records=new Dictionary<string,Observation>(); public readonly List<WorldChange> Changes=new List<WorldChange>(); public bool Dirty; public CustomWatch[] Watches=Array.Empty<CustomWatch>(); public string TrackedBoatId=""; int sequence;
        public static bool InWorld(float x,float z){ return !float.IsNaN(x)&&!float.IsInfinity(x)&&!float.IsNaN(z)&&!float.IsInfinity(z)&&Math.Abs(x)<=10500&&Math.Abs(z)<=10500; }
        /// <summary>
        /// The id combines the time and a counter, so two changes at the same now stay distinct.
        /// Anything past 150 entries is dropped.
        /// </summary>
        public void Change(Observation record,string kind,string title,string detail,string source,long now){ Changes.Insert(0,new WorldChange{id=now+":"+(++sequence),subjectId=record.id,kind=kind,title=title,detail=detail,source=source,x=record.x,z=record.z,at=now}); if(Changes.Count>150)Changes.RemoveRange(150,Changes.Count-150); Dirty=true; }
        /// <summary>
        /// Server-record readings never overwrite a loaded record seen within 6000, and they cannot
        /// add new ids once 6000 are held. Only the first matching rule writes a detail:
        /// reappearance, resource state, health falling by more than .08, portal change, then fuel
        /// crossing to 25% or below. For example, health going from .90 to .80 gives "Condition
        /// dropped from 90% to 80%." Over the cap, server records are evicted first, then removed
        /// ones, then the rest, least recently seen first.
        /// </summary>
        public void Observe(Observation record,long now){ if(record==null||string.IsNullOrEmpty(record.id)||record.id.Length>200||!InWorld(record.x,record.z))return; if(record.source=="server-record"&&Records.Count>=6000&&!Records.ContainsKey(record.id))return; Observation old; if(Records.TryGetValue(record.id,out old)){ if(record.source=="server-record"&&old.source=="loaded"&&now-old.lastSeen<6000)return; record.firstSeen=old.firstSeen; record.changedAt=old.changedAt; string detail=null; if(old.removed&&!record.removed)detail="Present again in a new observation."; else if(record.kind=="resource"&&record.state!=old.state)detail="Resource state: "+old.state+" → "+record.state+"."; else if(record.health>=0&&old.health>=0&&record.health<old.health-.08f)detail="Condition dropped from "+Math.Round(old.health*100)+"% to "+Math.Round(record.health*100)+"%."; else if(record.portal>=0&&old.portal>=0&&record.portal!=old.portal)detail=record.portal==1?"Portal connected.":"Portal disconnected."; else if(record.fuel>=0&&old.fuel>.25f&&record.fuel<=.25f)detail="Fuel is now at or below 25%."; if(detail!=null){record.changedAt=now;Change(record,"changed",record.name,detail,record.source,now);} } else { record.firstSeen=now;record.changedAt=now;if(record.kind!="fish")Change(record,"discovered",record.name,"First observed here; this is not proof it was just created.",record.source,now); } record.lastSeen=now;Records[record.id]=record;Dirty=true; if(Records.Count>6000)foreach(var key in Records.Values.OrderBy(r=>r.source=="server-record"?0:r.removed?1:2).ThenBy(r=>r.lastSeen).Take(Records.Count-6000).Select(r=>r.id).ToArray())Records.Remove(key); }
        /// <summary>
        /// Only the first removal of a stored id is logged, and Dirty is raised through Change.
        /// </summary>
        public void Removed(string id,long now){ Observation record; if(!Records.TryGetValue(id,out record)||record.removed)return; record.removed=true;record.state="removed";record.changedAt=now;record.source="network-removal";Change(record,"removed",record.name,record.kind=="resource"?"Network deletion confirmed. Fragments or replacement rocks may remain.":"Network deletion confirmed; this is not a streaming unload.",record.source,now); }
        public VisibilityArchive Export(){ return new VisibilityArchive{worldId=WorldId,seed=Seed,trackedBoatId=TrackedBoatId,records=Records.Values.ToList(),changes=Changes.Take(150).ToList(),watches=Watches}; }
        /// <summary>
        /// Any mismatch throws before anything is cleared. Records of unknown kind or bad position
        /// are dropped. "loaded" becomes "remembered", so watch rules and the server-record guard
        /// in Observe skip these records until they are seen again. Health or fuel outside 0 to 1
        /// becomes the -1 unknown marker. Watches are kept all or none, and a tracked id survives
        /// only if it names a boat record.
        /// </summary>
        public void Restore(VisibilityArchive archive){ if(archive==null||archive.protocol!=1||archive.worldId!=WorldId||archive.seed!=Seed||archive.records==null||archive.records.Count>6000||archive.changes==null||archive.changes.Count>150)throw new InvalidOperationException("Observation archive does not match the world."); Records.Clear();Changes.Clear(); foreach(var record in archive.records){ if(record!=null&&!string.IsNullOrEmpty(record.id)&&record.id.Length<=200&&InWorld(record.x,record.z)&&new[]{"piece","resource","boat","grave","dungeon","fish"}.Contains(record.kind)){ if(record.source=="loaded")record.source="remembered"; if(record.quality<0||record.quality>5)record.quality=0; if(float.IsNaN(record.y)||float.IsInfinity(record.y))record.y=0; if(float.IsNaN(record.health)||record.health<0||record.health>1)record.health=-1; if(float.IsNaN(record.fuel)||record.fuel<0||record.fuel>1)record.fuel=-1; Records[record.id]=record;} }Changes.AddRange(archive.changes.Where(c=>c!=null&&InWorld(c.x,c.z)));Watches=archive.watches==null||archive.watches.Length>20||!archive.watches.All(w=>w!=null&&w.Valid())?Array.Empty<CustomWatch>():archive.watches;Dirty=false;TrackedBoatId=archive.trackedBoatId!=null&&Records.TryGetValue(archive.trackedBoatId,out Observation tracked)&&tracked.kind=="boat"?archive.trackedBoatId:"";foreach(var value in Records.Values)value.aboard=false; }
    }
}
