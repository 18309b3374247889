/*
 * Serializable data shapes for visibility snapshots, commands and their parts. Only CustomWatch
 * carries logic: a validity check used when restoring archives and when evaluating rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimWayfinder {
    [Serializable] public sealed class ServerIndexState { public bool hosting,indexing,truncated; public long at; public int scanned; public string error=""; }
    [Serializable] public sealed class VisibilitySnapshot { public int protocol=1,revision,radius=400; public bool boatSupport=true; public string worldId,seed,playerId,error,observationError,creatureError; public long capturedAt; public bool deletionSupport,creatureTruncated; public List<Observation> records; public List<WorldChange> changes; public List<VisibilityCreature> creatures; public List<CrewMember> crew; public List<SharedPing> pings; public SailingState sailing; public CustomWatch[] watches; public string trackedBoatId; public bool boatHudEnabled=false,boatDamageAlerts=false,fishingSupport,fishingTruncated; public string fishingError; public ServerIndexState serverIndex; }
    [Serializable] public sealed class VisibilityCommand { public int protocol; public string worldId,seed,playerId,action,id,name,prefab; public float x,z; public bool cleared,showBoatHud,boatDamageAlerts; public CustomWatch[] watches; }
    /// <summary>
    /// A value of -1 in health, fuel, portal, burning or sections means unknown. Health and fuel
    /// otherwise run from 0 to 1, and portal is 1 when connected and 0 when disconnected. source
    /// starts as "loaded", and the book also sets "remembered" and "network-removal" and checks for
    /// "server-record".
    /// </summary>
    [Serializable] public sealed class Observation { public string id,kind,prefab,name,owner="",state="present",source="loaded"; public float x,y,z,heading,speed,health=-1,fuel=-1,damageDrop; public long damageAt; public bool aboard; public int quality,portal=-1,burning=-1,sections=-1,totalSections=-1; public bool removed; public long firstSeen,lastSeen,changedAt; }
    [Serializable] public sealed class WorldChange { public string id,subjectId,kind,title,detail,source; public float x,z; public long at; }
    /// <summary>
    /// stars feeds watch matching, where the sighting's Level becomes stars plus 1.
    /// </summary>
    [Serializable] public sealed class VisibilityCreature { public string id,prefab,name,target="",targetKind="",targetId=""; public float x,y,z,distance,health=-1; public int stars; public bool hostilityKnown,hostile,alerted,targetingYou,tamed,animal,hungerKnown,hungry; }
    [Serializable] public sealed class CrewMember { public string id,name,source; public float x,z,health=-1; public bool you,dead,conditionKnown; }
    [Serializable] public sealed class SharedPing { public string id,name; public float x,z; public long at; }
    /// <summary>
    /// boat must be true for ship-anchored watch rules, which then use x and z as the anchor.
    /// </summary>
    [Serializable] public sealed class SailingState { public bool windKnown,weatherKnown,boat; public float windX,windZ,intensity,speed,heading,x,z,sailFactor=-1; public string weather="",speedSetting="",boatId=""; }
    /// <summary>
    /// cooldown is in seconds, since the engine multiplies it by 1000. radius is in the same units
    /// as positions, and threshold is compared against record health or fuel.
    /// </summary>
    [Serializable] public sealed class CustomWatch { public string id,name,kind="creature",pattern="*",anchor="player"; public bool enabled=true; public int minStars,radius=200,cooldown=600; public float x,z,threshold=.25f;
        /// <summary>
        /// Valid requires x and z inside the world even when the anchor is not a point. Patterns
        /// may use only letters, digits, underscore, space and *.
        /// </summary>
        public bool Valid(){ return !string.IsNullOrWhiteSpace(id)&&id.Length<=64&&!string.IsNullOrWhiteSpace(name)&&name.Length<=80&&new[]{"creature","baseDamage","fuelLow","portalDisconnected","resourcePresent"}.Contains(kind)&&new[]{"player","point","ship"}.Contains(anchor)&&pattern!=null&&pattern.Length<=100&&pattern.All(c=>char.IsLetterOrDigit(c)||c=='_'||c=='*'||c==' ')&&minStars>=0&&minStars<=20&&radius>=25&&radius<=400&&cooldown>=60&&cooldown<=3600&&VisibilityBook.InWorld(x,z)&&!float.IsNaN(threshold)&&threshold>=0&&threshold<=1; } }
}
