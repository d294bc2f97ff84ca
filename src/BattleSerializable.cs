/*
 * Holds one battle's full state and the rules that change it: teams, players and units, spawned
 * ability objects, turn order, phase and counters. Fields not marked to be skipped (teams,
 * objects, turn order, phase, scoreboard and counters) round-trip through XML. After a load,
 * PostLoadInit rebuilds the unit and player indexes, tile occupancy and free id pools, and
 * BindContext attaches rules, map and logger. AddToMoveQueue stores a unit's premove and
 * ExecuteAction runs its effects and ability. Movement, damage and healing only queue adjustments
 * on entities, which CreateMiniEvents drains pass by pass through ApplyAdjustments into ordered
 * MiniEvents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// Overrides PostLoadInit and CreateCopy of TyrantSerializable. Every field carrying NonSerialized,
/// XmlIgnore and DoNotSerialize lives only at runtime. After a load or a copy it has to be rebuilt
/// by PostLoadInit or rebound by BindContext.
/// </summary>
[Serializable, SerializeAll]
public class BattleSerializable : TyrantSerializable
{
    /// <summary>
    /// Pool of free ids for battle objects. PostLoadInit builds it, AddBattleObject takes from the
    /// front and RemoveMapObject appends freed ids. It is null until PostLoadInit has run.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public List<int> availableSpellIds;

    /// <summary>
    /// Objects taken off the map by RemoveMapObject, keyed by their former entity id.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public SerializableDictionary<int, AbilityObjectSerializable> removedObjects;

    /// <summary>
    /// Pool of free ids for buffs and debuffs, shared by AddBuff and AddDebuff and refilled by
    /// RemoveAllBuffsOfType.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public List<int> availableEffectIds;

    /// <summary>
    /// AddToMoveQueue refuses every move while this is END or POSTEND.
    /// </summary>
    public BattleSerializable.LevelPhaseType levelPhase;
    /// <summary>
    /// Ids of deployed units in deployment order. Being listed here is what counts as deployed. A
    /// dead unit that stays listed is a ghost.
    /// </summary>
    public List<int> unitTurnOrder;

    /// <summary>
    /// Game settings bound at runtime. Abilities, passives, flanking and friendly fire all read
    /// from it.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public GameSettings rules;

    public Scoreboard scoreboard;

    /// <summary>
    /// The serialized source of truth for players and units. battlePlayers and battleUnits are
    /// lookups rebuilt from it.
    /// </summary>
    public List<BattleTeamSerializable> battleTeams;

    [NonSerialized, XmlIgnore, DoNotSerialize]
    public BattleMap map;

    /// <summary>
    /// When true, premoves only become confirmed when the caller says so. See AddToMoveQueue and
    /// ClearPremove.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public bool isNetworkedClient;

    [NonSerialized, XmlIgnore, DoNotSerialize]
    public Action<string> debugLog;

    /// <summary>
    /// Starts at 1 and is stamped on each effect as it is applied.
    /// </summary>
    public int turnCounter;
    /// <summary>
    /// Advanced by one on each ResetBattle.
    /// </summary>
    public int roundCounter;

    /// <summary>
    /// Units by unitId, rebuilt from battleTeams on each PostLoadInit.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public Dictionary<int, BattleUnitSerializable> battleUnits;

    [NonSerialized, XmlIgnore, DoNotSerialize]
    public Dictionary<int, BattlePlayerSerializable> battlePlayers;

    /// <summary>
    /// Tile to unit ids for living units that are not blinking. It must change through
    /// RefreshPositionMap whenever a unit's grid position changes.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public Dictionary<HexCoordinates, List<int>> playerPositions;

    /// <summary>
    /// Tile to battle object ids, kept by RefreshPositionMap and RemoveMapObject.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public Dictionary<HexCoordinates, List<int>> objectPositions;

    /// <summary>
    /// When set, damage, healing and notices skip their debug log lines.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public bool previewUniverse;

    /// <summary>
    /// Notices gathered during one action. ExecuteAction replaces the list each time.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    public List<BattleNotice> notices = new List<BattleNotice>();

    /// <summary>
    /// Index of the mini event being built. CreateMiniEvents restarts it at 0, and ApplyAdjustments
    /// stamps it on units it processes.
    /// </summary>
    public int miniEventPos;

    /// <summary>
    /// Spawned ability objects by entity id. It is serialized, unlike the unit lookup.
    /// </summary>
    public SerializableDictionary<int, AbilityObjectSerializable> battleObjects;

    /// <summary>
    /// How many damage or healing hook rounds are running right now, one inside another.
    /// </summary>
    [NonSerialized, XmlIgnore, DoNotSerialize]
    private int hookDepth;

    /// <summary>
    /// Hooks run only while hookDepth is below this, so at most three nested levels of effect hooks
    /// fire.
    /// </summary>
    private const int MAX_HOOK_DEPTH = 3;

    /// <summary>
    /// Lists every id from 0 to maxId - 1 that no unit and no battle object holds, in ascending
    /// order, so taking index 0 yields the lowest free id. Units and objects share one id space.
    /// With units 0 and 1 and object 3, maxId 5 gives [2, 4]. battleObjects may be null and is then
    /// ignored. battleUnits must already be filled.
    /// </summary>
    private List<int> MakeAvailableIds(int maxId)
    {
        var result = new List<int>();
        for (var i = 0; i < maxId; i++)
        {
            var exists = battleUnits.ContainsKey(i)
                || (battleObjects != null && battleObjects.ContainsKey(i));
            if (!exists)
            {
                result.Add(i);
            }
        }

        return result;
    }

    /// <summary>
    /// Kills a unit in place without removing it from unitTurnOrder, which leaves it a ghost for
    /// IsGhost. Every ability's state is cleared and a DeathAdjustment is queued for the tier-three
    /// step of ApplyAdjustments. Both premoves are dropped. Health is zeroed before
    /// RefreshPositionMap is given the unit's own tile. That removes its id there and adds it
    /// nowhere, so a dead unit holds no tile.
    /// </summary>
    public void KillUnit(int unitId)
    {
        var unit = battleUnits[unitId];
        unit.abilityOne.clearState();
        unit.abilityTwo.clearState();
        unit.abilityThree.clearState();
        unit.abilityFour.clearState();
        unit.ultimate.clearState();
        unit.lastAnimation = AnimationType.DEATH;
        var da = new DeathAdjustment();
        unit.AddTierThreeAdjustment(da);
        unit.health = 0;
        unit.clientPremove = unit.confirmedPremove = null;
        var gridPos = new HexCoordinates(unit.gridX, unit.gridZ);
        RefreshPositionMap(gridPos, unit);
    }

    /// <summary>
    /// A unit with health 0 that was never deployed is not a ghost, since it is absent from the
    /// turn order.
    /// </summary>
    public bool IsGhost(BattleUnitSerializable unit)
    {
        return unit.health <= 0 && unitTurnOrder.Contains(unit.unitId);
    }

    // The six neighbor steps a ghost can take, one at a time. Broken terrain
    // still counts: the ghost phases through, so only off-board tiles block.
    static readonly DirectionUtility.sideHexagonDirections[] GHOST_STEPS =
    {
        DirectionUtility.sideHexagonDirections.northeast,
        DirectionUtility.sideHexagonDirections.east,
        DirectionUtility.sideHexagonDirections.southeast,
        DirectionUtility.sideHexagonDirections.southwest,
        DirectionUtility.sideHexagonDirections.west,
        DirectionUtility.sideHexagonDirections.northwest,
    };

    /// <summary>
    /// Breadth-first search from `to` back toward `from` (the distance field
    /// walks outward from the target one board-step at a time); each step
    /// lands on the board whether or not the tile is broken.
    /// </summary>
    public static List<HexCoordinates> GhostPath(BattleMap map, HexCoordinates from, HexCoordinates to)
    {
        var path = new List<HexCoordinates>();
        // An end off the board yields an empty path, as does a start the search cannot reach.
        if (!map.Contains(from) || !map.Contains(to))
        {
            return path;
        }

        var distance = new Dictionary<HexCoordinates, int>();
        var queue = new Queue<HexCoordinates>();
        var start = new HexCoordinates(to.X, to.Z);
        distance[start] = 0;
        queue.Enqueue(start);
        // distance[x] is the number of board steps from x to the target. The search halts as soon
        // as the start gets a value, so farther tiles are mostly never visited.
        while (queue.Count > 0 && !distance.ContainsKey(from))
        {
            var here = queue.Dequeue();
            foreach (var step in GHOST_STEPS)
            {
                var next = HexCoordinates.GetNeighborCoords(here, step);
                if (map.Contains(next) && !distance.ContainsKey(next))
                {
                    distance[next] = distance[here] + 1;
                    queue.Enqueue(next);
                }
            }
        }

        // If from equals to, level is 0 and the walk below adds nothing, so the path is empty in
        // that case too.
        if (!distance.TryGetValue(from, out var level))
        {
            return path;
        }
        var cursor = new HexCoordinates(from.X, from.Z);
        // Each pass moves to a neighbor exactly one level lower. The path therefore has exactly
        // level entries, excludes the start and ends on the target, the only tile at level 0.
        while (level > 0)
        {
            // Greedy descent (lowest distance, ties broken toward the target)
            // keeps the walk direct: distance alone leaves equal-level choices
            // that can wander away from the goal.
            HexCoordinates forward = null;
            int bestScore = int.MinValue;
            // dx, dy, dz is the cube vector from cursor to target, with dy = -dx - dz. The score
            // is a step's dot product with it. For dx 2, dz 0 (dy -2), the step x+1, z+0 (y-1)
            // scores 2 + 2 = 4. The step x+1, z-1 (y+0) scores only 2.
            var dx = to.X - cursor.X;
            var dz = to.Z - cursor.Z;
            var dy = -dx - dz;
            foreach (var step in GHOST_STEPS)
            {
                var next = HexCoordinates.GetNeighborCoords(cursor, step);
                if (distance.TryGetValue(next, out var atNext) && atNext == level - 1)
                {
                    var score = (next.X - cursor.X) * dx
                        + (next.Y - cursor.Y) * dy
                        + (next.Z - cursor.Z) * dz;
                    // Strict greater-than keeps the earlier neighbor in GHOST_STEPS order when
                    // scores tie.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        forward = next;
                    }
                }
            }
            // The tile that gave the cursor its level is itself a neighbor one level lower, so
            // forward is always found here.
            cursor = forward;
            level--;
            path.Add(cursor);
        }
        return path;
    }

    /// <summary>
    /// Moves a dead unit one ghost step as its stored move says. Returns false
    /// when the unit doesn't hold a legal ghost step (nothing to resolve).
    /// </summary>
    public bool MoveGhost(BattleUnitSerializable ghost)
    {
        // The destination is read before the premoves are cleared below.
        var to = ghost.premove;
        // The resolution consumes the stored destination whether it succeeds or not.
        ghost.clientPremove = ghost.confirmedPremove = null;

        var from = new HexCoordinates(ghost.gridX, ghost.gridZ);
        // A rejected step still leaves the premoves cleared, so the ghost does not try it again.
        if (!IsGhostStep(from, to))
        {
            return false;
        }
        var next = to.GhostStepFrom(from);

        // Remember where the body fell, once.
        if (!ghost.ghostWalked)
        {
            ghost.ghostWalked = true;
            ghost.bodyX = ghost.gridX;
            ghost.bodyZ = ghost.gridZ;
        }
        // next is an on-board neighbor, so exactly one of the six directions reaches it and sets
        // the facing.
        foreach (var direction in GHOST_STEPS)
        {
            if (HexCoordinates.GetNeighborCoords(from, direction).Equals(next))
            {
                ghost.hexDirection = direction;
            }
        }
        // Position is written first, then RefreshPositionMap is given the old tile. It drops the
        // id there and, with health at 0, re-adds it nowhere.
        ghost.gridX = next.X;
        ghost.gridZ = next.Z;
        RefreshPositionMap(from, ghost);
        return true;
    }

    /// <summary>
    /// A ghost's stored move is legal only as one neighbor step that stays on the board.
    /// </summary>
    public bool IsGhostStep(HexCoordinates at, Move move)
    {
        // Requiring distance exactly 1 rules out both standing still and multi-tile jumps.
        if (!Move.IsGhostMove(move))
        {
            return false;
        }
        var next = move.GhostStepFrom(at);
        return HexCoordinates.DistanceBetweenTwoCoordinates(at, next) == 1 && map.Contains(next);
    }

    /// <summary>
    /// Gives a fresh battle empty collections so it works before any load. availableSpellIds and
    /// availableEffectIds stay null here. AddBuff, AddDebuff and AddBattleObject therefore need
    /// PostLoadInit to have built them.
    /// </summary>
    public BattleSerializable()
    {
        unitTurnOrder = new List<int>();
        removedObjects = new SerializableDictionary<int, AbilityObjectSerializable>();
        this.turnCounter = 1;
        this.battleUnits = new Dictionary<int, BattleUnitSerializable>();
        this.battlePlayers = new Dictionary<int, BattlePlayerSerializable>();
        this.playerPositions = new Dictionary<HexCoordinates, List<int>>();
        this.objectPositions = new Dictionary<HexCoordinates, List<int>>();
        this.battleObjects = new SerializableDictionary<int, AbilityObjectSerializable>();
        this.scoreboard = new Scoreboard();
    }

    /// <summary>
    /// Writes indented XML with no declaration. The empty prefix-to-namespace entry stops the
    /// serializer from adding xsi and xsd declarations to the root. XmlIgnore fields such as the
    /// lookups, map and rules are left out.
    /// </summary>
    public void Save(string path)
    {
        XmlWriterSettings writerSettings = new XmlWriterSettings();
        writerSettings.Indent = true;
        writerSettings.OmitXmlDeclaration = true;
        using (XmlWriter writer = XmlWriter.Create(path, writerSettings))
        {
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            XmlSerializerNamespaces emptyNs = new XmlSerializerNamespaces();
            emptyNs.Add("", "");
            serializer.Serialize(writer, this, emptyNs);
        }
    }

    /// <summary>
    /// With XmlResolver set to null, the XmlDocument does not fetch external resources while
    /// parsing. The parsed text goes to LoadFromXML. Any failure is replaced by a
    /// SettingLoadException that names only the path, whether the file is missing, the XML is
    /// malformed or the parse fails. The original exception is not kept.
    /// </summary>
    public BattleSerializable Load(string path)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(BattleSerializable));
        try
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fs);
                string xmlstr = doc.InnerXml;

                return (BattleSerializable)LoadFromXML(xmlstr);
            }
        }
        catch (System.Exception)
        {
            throw new SettingLoadException("Settings failed validation at " + path);
        }
    }

    /*
        Returns the id of the next living unit in the turn order defined at setup,
        or -1 if nobody after the currently active unit is alive.
    */
    public int getNextTurnBattleUnit()
    {
        // Index 0 is skipped as the active unit. With order [4, 7, 2] and unit 7 at 0 health, the
        // scan passes 7 and returns 2.
        for (var i = 1; i < unitTurnOrder.Count; i++)
        {
            var nextUnitId = unitTurnOrder[i];
            if (battleUnits[nextUnitId].health > 0)
            {
                return nextUnitId;
            }
        }
        return -1;
    }

    /// <summary>
    /// Marks the attacker as having hit this turn. The attacker's buffs, debuffs and passives then
    /// get OnMoveHitThem, followed by the defender's getting OnMoveHitMe, in that fixed order. The
    /// collections are enumerated live, so hooks must not add or remove effects on these units
    /// during the call. A Dictionary or List changed inside foreach throws
    /// InvalidOperationException. The result is always true.
    /// </summary>
    public bool ApplyOnHitEffects(HexCoordinates originTile, BattleUnitSerializable attacker, BattleUnitSerializable defender, AbilityInstance ai)
    {
        attacker.hasHitThisTurn = true;

        foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in attacker.buffs)
        {
            foreach (Effect ef in entry.Value)
            {
                ef.OnMoveHitThem(originTile, this, defender, ai);
            }
        }

        foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in attacker.debuffs)
        {
            foreach (Effect ef in entry.Value)
            {
                ef.OnMoveHitThem(originTile, this, defender, ai);
            }
        }

        foreach (PassiveInstance ef in attacker.passives)
        {
            ef.OnMoveHitThem(originTile, this, defender, ai);
        }

        foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in defender.buffs)
        {
            foreach (Effect ef in entry.Value)
            {
                ef.OnMoveHitMe(originTile, this, attacker, ai);
            }
        }

        foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in defender.debuffs)
        {
            foreach (Effect ef in entry.Value)
            {
                ef.OnMoveHitMe(originTile, this, attacker, ai);
            }
        }

        foreach (PassiveInstance ef in defender.passives)
        {
            ef.OnMoveHitMe(originTile, this, attacker, ai);
        }

        return true;
    }

    /// <summary>
    /// Adds each living unit of every team to playerPositions at its tile, skipping ids already
    /// there, so repeated calls add no duplicates. It only adds. Stale entries must be cleared
    /// beforehand, as PostLoadInit does by recreating the map.
    /// </summary>
    public void PopulatePlayerCellsFresh()
    {
        foreach (var battleTeam in this.battleTeams)
        {
            foreach (var battlePlayer in battleTeam.battlePlayers)
            {
                foreach (var battleUnit in battlePlayer.units)
                {
                    var pos = new HexCoordinates(battleUnit.gridX, battleUnit.gridZ);
                    if (battleUnit.health > 0)
                    {
                        if (!this.playerPositions.ContainsKey(pos))
                        {
                            this.playerPositions.Add(pos, new List<int>());
                        }
                        if (!this.playerPositions[pos].Contains(battleUnit.unitId))
                        {
                            this.playerPositions[pos].Add(battleUnit.unitId);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Groups object ids by tile without a duplicate check, so it expects objectPositions to start
    /// empty.
    /// </summary>
    public void PopulateObjectCellsFresh()
    {
        foreach (var pair in battleObjects)
        {
            var mapObject = pair.Value;
            var pos = new HexCoordinates(mapObject.gridX, mapObject.gridZ);
            if (!this.objectPositions.ContainsKey(pos))
            {
                this.objectPositions.Add(pos, new List<int>());
            }
            this.objectPositions[pos].Add(pair.Key);
        }
    }

    /// <summary>
    /// Returns the battle to a pre-deployment state for a new round, keeping the same units.
    /// PostLoadInit runs first to rebuild the lookups and pools. Turn order, occupancy and every
    /// object are then cleared. Each unit loses effects and queued adjustments, is parked at 0,0
    /// and gets fresh abilities and passives. No unit remains in unitTurnOrder, so each must be
    /// deployed again.
    /// </summary>
    public void ResetBattle()
    {
        this.PostLoadInit();
        this.unitTurnOrder.Clear();

        this.playerPositions.Clear();
        this.objectPositions.Clear();
        this.battleObjects.Clear();

        foreach (var pair in this.battleUnits)
        {
            BattleUnitSerializable bus = pair.Value;
            bus.passives.Clear();
            bus.buffs.Clear();
            bus.debuffs.Clear();
            bus.gridX = 0;
            bus.gridZ = 0;
            bus.ghostWalked = false;
            bus.damageTaken = 0;
            bus.clientPremove = bus.confirmedPremove = null;
            // Only a next-turn adjustment with abilitySpot 5 is dropped. Any other carries into
            // the new round.
            if (bus.nextTurnAdjustment != null && bus.nextTurnAdjustment.abilitySpot == 5)
            {
                bus.nextTurnAdjustment = null;
            }
            bus.lastAnimation = AnimationType.STATUE;
            // The stores are replaced with new dictionaries rather than cleared, so a reference
            // held elsewhere keeps its old contents.
            bus.storedTierOneAdjustments = new Dictionary<string, List<TierOneAdjustment>>();
            bus.storedDelayedTierOneAdjustments = new Dictionary<string, List<TierOneAdjustment>>();
            bus.storedTierTwoAdjustments = new Dictionary<string, List<TierTwoAdjustment>>();
            bus.storedTierThreeAdjustments = new Dictionary<string, List<TierThreeAdjustment>>();
            bus.mapObjects.Clear();
        }

        // This has to follow the loop above. The loop emptied passives, and this call appends
        // three new ones per unit instead of replacing the list.
        this.ResetAbilitiesAndPassives();

        this.roundCounter++;
    }

    /// <summary>
    /// For every unit, builds new ability instances from its job's metadata and numbers them 1 to
    /// 4, with 5 for the ultimate. It appends the job, archetype and gender passives in that order,
    /// then lets each ability read its properties from the settings. rules must be bound. Passives
    /// are appended, so calling this without clearing them first leaves duplicates.
    /// </summary>
    public void ResetAbilitiesAndPassives()
    {
        GameSettings settings = this.rules;
        foreach (var battleTeam in this.battleTeams)
        {
            foreach (var battlePlayer in battleTeam.battlePlayers)
            {
                foreach (var battleUnit in battlePlayer.units)
                {
                    UnitMeta unitMeta = settings.jobsMeta.jobMap[battleUnit.job];
                    GenderMeta genderMeta = settings.gendersMeta.genderMap[battleUnit.gender];
                    battleUnit.abilityOne = unitMeta.abilityOne.NewInstance();
                    battleUnit.abilityTwo = unitMeta.abilityTwo.NewInstance();
                    battleUnit.abilityThree = unitMeta.abilityThree.NewInstance();
                    battleUnit.abilityFour = unitMeta.abilityFour.NewInstance();
                    battleUnit.ultimate = unitMeta.ultimate.NewInstance();
                    battleUnit.abilityOne.abilityPos = 1;
                    battleUnit.abilityTwo.abilityPos = 2;
                    battleUnit.abilityThree.abilityPos = 3;
                    battleUnit.abilityFour.abilityPos = 4;
                    battleUnit.ultimate.abilityPos = 5;
                    PassiveMeta gendered = settings.passivesMeta.passiveMap[genderMeta.jobPassiveId];
                    PassiveMeta jobPassive = unitMeta.jobPassive;
                    PassiveMeta arch = unitMeta.archetypePassive;
                    battleUnit.passives.Add(jobPassive.NewInstance(settings));
                    battleUnit.passives.Add(arch.NewInstance(settings));
                    battleUnit.passives.Add(gendered.NewInstance(settings));
                    battleUnit.abilityOne.GrabProperties(settings);
                    battleUnit.abilityTwo.GrabProperties(settings);
                    battleUnit.abilityThree.GrabProperties(settings);
                    battleUnit.abilityFour.GrabProperties(settings);
                    battleUnit.ultimate.GrabProperties(settings);
                }
            }
        }
    }

    /// <summary>
    /// Creates nothing yet. It records tile and object on the tier-one adjustment. ApplyAdjustments
    /// adds the object through AddBattleObject only after that adjustment is processed, taking the
    /// owner from the adjustment's parent.
    /// </summary>
    public void QueueBattleObject(BattleUnitSerializable bus, AbilityObjectSerializable mapObject, TierOneAdjustment toa)
    {
        this.LogDebug("queueing battle object");
        var pos = new HexCoordinates(mapObject.gridX, mapObject.gridZ);
        toa.newObjects.Add(new Tuple<HexCoordinates, AbilityObjectSerializable>(pos, mapObject));
    }

    /// <summary>
    /// Takes the lowest free id from availableSpellIds and links the object and its owner in both
    /// directions. It registers the object in battleObjects and objectPositions, then runs
    /// PostLoadInit and OnCreate. OnCreate therefore sees an object that is already registered and
    /// initialized. An empty pool makes the index-0 read throw ArgumentOutOfRangeException.
    /// </summary>
    private void AddBattleObject(BattleUnitSerializable bus, AbilityObjectSerializable mapObject)
    {
        mapObject.parent = bus;
        mapObject.entityId = this.availableSpellIds[0];
        this.availableSpellIds.RemoveAt(0);
        bus.mapObjects.Add(mapObject.entityId);
        battleObjects.Add(mapObject.entityId, mapObject);
        var pos = new HexCoordinates(mapObject.gridX, mapObject.gridZ);
        RefreshPositionMap(pos, mapObject);
        mapObject.PostLoadInit();
        mapObject.OnCreate();
    }

    /// <summary>
    /// Restores runtime links after a load. Each ability is bound to the rules and each unit's
    /// vision is reset. Passives, effects and abilities point back at their owner, and each owned
    /// object's parent is set. Buffs and debuffs are activated again, so Activate must tolerate
    /// running on an effect that was active when saved. Needs PostLoadInit first for battleUnits,
    /// and rules must be set.
    /// </summary>
    public void InitAbilitiesAndPassives()
    {
        if (battleTeams == null)
        {
            Debug.Log("battleTeams null!");
        }
        foreach (var battleTeam in this.battleTeams)
        {
            foreach (var battlePlayer in battleTeam.battlePlayers)
            {
                foreach (var battleUnit in battlePlayer.units)
                {
                    if (battleUnit.abilityOne == null)
                    {
                        Debug.Log("abilities null!");
                    }
                    battleUnit.abilityOne.BindMeta(rules);
                    battleUnit.abilityTwo.BindMeta(rules);
                    battleUnit.abilityThree.BindMeta(rules);
                    battleUnit.abilityFour.BindMeta(rules);
                    battleUnit.ultimate.BindMeta(rules);
                }
            }
        }
        foreach (var pair in battleUnits)
        {
            if (pair.Value.passives == null)
            {
                Debug.Log("passives null!");
            }
            pair.Value.ResetVision(this.rules);
            foreach (PassiveInstance pi in pair.Value.passives)
            {
                pi.parent = pair.Value;
            }
            foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in pair.Value.buffs)
            {
                foreach (Effect ef in entry.Value)
                {
                    ef.parent = pair.Value;
                    ef.Activate(this);
                }
            }
            foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in pair.Value.debuffs)
            {
                foreach (Effect ef in entry.Value)
                {
                    ef.parent = pair.Value;
                    ef.Activate(this);
                }
            }
            pair.Value.setAbilitiesParent();
            foreach (int key in pair.Value.mapObjects)
            {
                this.battleObjects[key].parent = pair.Value;
            }
        }
    }

    /// <summary>
    /// The client-side premove is always cleared. The confirmed one is cleared only for a confirmed
    /// cancel or outside a networked client. On a client, an unconfirmed cancel therefore changes
    /// just the local choice. The result is always true.
    /// </summary>
    public bool ClearPremove(int unitId, bool confirmCancel)
    {
        var unit = battleUnits[unitId];
        if (confirmCancel || !isNetworkedClient)
        {
            unit.confirmedPremove = null;
        }
        unit.clientPremove = null;
        return true;
    }

    /// <summary>
    /// Validates a move and stores it as the unit's premove. false means rejected, with nothing
    /// stored. Checks in order: the phase allows input, and the unit is deployed. Dead units may
    /// only ghost-move and living ones never do, and a ghost step must be one on-board neighbor.
    /// Cooldown must be up unless the ability can recast or this is a channel release, and a
    /// release needs an active channel. An unknown unit id throws before any check.
    /// </summary>
    public bool AddToMoveQueue(int unitId, Move move, bool confirmMove)
    {
        var unit = battleUnits[unitId];
        var ability = unit.GetAbilityForAction(move.action);
        if (levelPhase == LevelPhaseType.END || levelPhase == LevelPhaseType.POSTEND)
        {
            Debug.Log("phase not allowing input");
            return false;
        }
        if (!this.unitTurnOrder.Contains(unit.unitId))
        {
            Debug.Log("unit hasn't deployed PROBABLY A PROBLEM");
            return false;
        }
        // The inequality catches a mismatch either way: a dead unit with a normal move, or a
        // living unit with a ghost move.
        if ((unit.health <= 0) != Move.IsGhostMove(move))
        {
            Debug.Log((unit.health <= 0 ? "a ghost can only walk" : "only a ghost walks like one") + " PROBABLY A PROBLEM");
            return false;
        }
        if (Move.IsGhostMove(move) && !IsGhostStep(new HexCoordinates(unit.gridX, unit.gridZ), move))
        {
            Debug.Log("a ghost can't step " + move.moveDirection + " PROBABLY A PROBLEM");
            return false;
        }
        if (ability != null && ability.remainingCooldown > 0 && move.action != BattleUnitSerializable.UnitAction.RELEASECHANNEL && !ability.CanRecast())
        {
            Debug.Log("cooldown not up PROBABLY A PROBLEM");
            return false;
        }
        if (move.action == BattleUnitSerializable.UnitAction.RELEASECHANNEL && unit.currentlyChanneledAbility() == null)
        {
            Debug.Log("releasing null channel PROBABLY A PROBLEM");
            return false;
        }
        // On a networked client only a confirmed move becomes confirmedPremove. clientPremove
        // always takes it, so the local view can show the choice.
        if (confirmMove || !isNetworkedClient)
        {
            unit.confirmedPremove = move;
        }
        unit.clientPremove = move;
        return true;
    }

    /// <summary>
    /// Rebuilds everything the XML omits, in an order that matters. The unit and player lookups
    /// come from battleTeams, and each player and unit runs its own PostLoadInit. Occupancy is then
    /// rebuilt from positions, which needs battleUnits. The id pools come last, since they must see
    /// both units and objects. A unit or player id repeated across teams throws from
    /// Dictionary.Add.
    /// </summary>
    public override void PostLoadInit()
    {
        base.PostLoadInit();

        this.battleUnits = new Dictionary<int, BattleUnitSerializable>();
        this.battlePlayers = new Dictionary<int, BattlePlayerSerializable>();

        foreach (var battleTeam in this.battleTeams)
        {
            foreach (var battlePlayer in battleTeam.battlePlayers)
            {
                this.battlePlayers.Add(battlePlayer.playerId, battlePlayer);
                battlePlayer.PostLoadInit();
                foreach (var battleUnit in battlePlayer.units)
                {
                    this.battleUnits.Add(battleUnit.unitId, battleUnit);
                    battleUnit.PostLoadInit();
                }
            }
        }
        // Objects are entities too: a loaded one needs its adjustment stores as a unit does.
        foreach (var pair in this.battleObjects)
        {
            pair.Value.PostLoadInit();
        }

        // Not serialized, and a load runs no constructor: the occupancy is built fresh each time.
        this.playerPositions = new Dictionary<HexCoordinates, List<int>>();
        this.objectPositions = new Dictionary<HexCoordinates, List<int>>();
        // Not serialized either: a loaded state starts with none removed; a clone keeps its copy.
        this.removedObjects ??= new SerializableDictionary<int, AbilityObjectSerializable>();
        this.PopulatePlayerCellsFresh();
        this.PopulateObjectCellsFresh();

        // Ids up to the cap, minus any already in use, so they can never collide.
        this.availableSpellIds = this.MakeAvailableIds(SettingsConstants.MAX_PLAYERS * 32);
        this.availableEffectIds = this.MakeAvailableIds(SettingsConstants.MAX_PLAYERS * 32);
        // The units' buffs and debuffs keep their ids through a load, so those ids are taken too.
        foreach (var effect in this.battleUnits.Values.SelectMany(unit => unit.buffs.Values.Concat(unit.debuffs.Values)).SelectMany(effects => effects))
        {
            this.availableEffectIds.Remove(effect.effectId);
        }
    }

    /// <summary>
    /// Attaches the context that serialization drops, then binds scripts, which needs rules.
    /// CreateCopy calls this on each copy, so a copy shares its source's rules, map, client flag
    /// and logger.
    /// </summary>
    public void BindContext(
        GameSettings rules,
        BattleMap map,
        bool isNetworkedClient,
        Action<string> debugLog
    )
    {
        this.rules = rules;
        this.map = map;
        this.isNetworkedClient = isNetworkedClient;
        this.debugLog = debugLog;
        this.BindScripts();
    }

    /// <summary>
    /// Binds every ability, passive, buff, debuff and battle object that implements ILuaScripted to
    /// rules.Content. With no rules nothing is bound. Items that are null or not scripted come out
    /// of the as casts as null and are skipped in the final loop.
    /// </summary>
    public void BindScripts()
    {
        if (this.rules == null)
        {
            return;
        }

        var scriptedItems = new List<ILuaScripted>();

        if (this.battleUnits != null)
        {
            foreach (var pair in this.battleUnits)
            {
                var bus = pair.Value;
                scriptedItems.Add(bus.abilityOne as ILuaScripted);
                scriptedItems.Add(bus.abilityTwo as ILuaScripted);
                scriptedItems.Add(bus.abilityThree as ILuaScripted);
                scriptedItems.Add(bus.abilityFour as ILuaScripted);
                scriptedItems.Add(bus.ultimate as ILuaScripted);

                if (bus.passives != null)
                {
                    foreach (var passive in bus.passives)
                    {
                        scriptedItems.Add(passive as ILuaScripted);
                    }
                }

                var effectLists = new[] { bus.buffs, bus.debuffs };
                foreach (var effects in effectLists)
                {
                    if (effects == null)
                    {
                        continue;
                    }
                    foreach (var entry in effects)
                    {
                        foreach (var effect in entry.Value)
                        {
                            scriptedItems.Add(effect as ILuaScripted);
                        }
                    }
                }
            }
        }

        if (this.battleObjects != null)
        {
            foreach (var pair in this.battleObjects)
            {
                scriptedItems.Add(pair.Value as ILuaScripted);
            }
        }

        foreach (var scriptedItem in scriptedItems)
        {
            if (scriptedItem != null)
            {
                scriptedItem.Bind(this.rules.Content);
            }
        }
    }

    /// <summary>
    /// With no logger bound, messages are silently dropped.
    /// </summary>
    public void LogDebug(string message)
    {
        if (this.debugLog != null)
        {
            this.debugLog(message);
        }
    }

    /// <summary>
    /// Gives the effect the lowest free effect id and stamps the current turn and owner. It files
    /// the effect under its type in debuffs and only then activates it, so Activate runs while the
    /// effect is already listed on the unit. An empty pool makes the index-0 read throw.
    /// </summary>
    public void AddDebuff(BattleUnitSerializable bus, Effect effect)
    {
        effect.effectId = this.availableEffectIds[0];
        this.availableEffectIds.RemoveAt(0);
        effect.turnApplied = this.turnCounter;
        effect.parent = bus;
        if (!bus.debuffs.ContainsKey(effect.effectType))
        {
            bus.debuffs.Add(effect.effectType, new List<Effect>());
        }
        bus.debuffs[effect.effectType].Add(effect);
        effect.Activate(this);
    }

    /// <summary>
    /// Same steps as AddDebuff, but the effect goes under buffs. Ids come from the same pool, so
    /// buff and debuff ids never collide.
    /// </summary>
    public void AddBuff(BattleUnitSerializable bus, Effect effect)
    {
        effect.effectId = this.availableEffectIds[0];
        this.availableEffectIds.RemoveAt(0);
        effect.turnApplied = this.turnCounter;
        effect.parent = bus;
        if (!bus.buffs.ContainsKey(effect.effectType))
        {
            bus.buffs.Add(effect.effectType, new List<Effect>());
        }
        bus.buffs[effect.effectType].Add(effect);
        effect.Activate(this);
    }

    /// <summary>
    /// Deactivates each buff of one type and returns its id to the pool before dropping the list.
    /// Debuffs of that type are untouched, and a type with no buffs does nothing. Freed ids go to
    /// the end of the pool, so they are reused only after ids that were already free.
    /// </summary>
    public void RemoveAllBuffsOfType(BattleUnitSerializable bus, EffectUtility.EffectEnum ee)
    {
        if (bus.buffs.ContainsKey(ee))
        {
            foreach (Effect eff in bus.buffs[ee])
            {
                eff.Deactivate(this);
                this.availableEffectIds.Add(eff.effectId);
            }
            bus.buffs.Remove(ee);
        }
    }

    /// <summary>
    /// Builds one mini event in three stages. In tier one, each object and unit with stored
    /// tier-one work takes one step, repeating until no such entity remains. Tier two handles
    /// post-movement, damage and effect adjustments for every entity, repeating while any remain.
    /// Finally, delayed tier-one adjustments move into the normal stores and a unit's death
    /// adjustment resolves.
    /// </summary>
    public void ApplyAdjustments(MiniEvent currentMiniEvent)
    {
        var unitEntities = this.UpdatableUnits(currentMiniEvent);
        var objectEntities = this.UpdatableObjects(currentMiniEvent);
        // Each processed entity is recorded under its id in tierOneAdjustments, and both Updatable
        // lists skip recorded ids. Every entity therefore takes at most one tier-one step per mini
        // event, and this loop ends. Work queued for an entity that already stepped waits for a
        // later mini event.
        while ((unitEntities != null && unitEntities.Count > 0) || (objectEntities != null && objectEntities.Count > 0))
        {
            // Objects go before units, each group in ascending entity id, so the order never
            // depends on dictionary enumeration.
            foreach (var es in objectEntities)
            {
                var storedTierOneAdjustments = es.storedTierOneAdjustments;
                if (storedTierOneAdjustments.Count > 0)
                {
                    List<TierOneAdjustment> adjustments = null;
                    // The local variable and es.storedTierOneAdjustments are the same dictionary.
                    // After this Clear, the object-update check below fails, and the dissipate is
                    // the one processed.
                    if (storedTierOneAdjustments.ContainsKey(typeof(DissipateAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(DissipateAdjustment).Name];
                        es.storedTierOneAdjustments.Clear();
                        es.storedTierTwoAdjustments.Clear();
                        es.storedTierThreeAdjustments.Clear();
                    }
                    if (storedTierOneAdjustments.ContainsKey(typeof(ObjectUpdateAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(ObjectUpdateAdjustment).Name];
                    }
                    if (adjustments != null)
                    {
                        // Only the first queued adjustment runs. Its key is removed once the list
                        // is empty, so a non-zero Count always means real work remains.
                        var nextAdjustment = adjustments[0];
                        adjustments.RemoveAt(0);
                        if (adjustments.Count <= 0)
                        {
                            es.storedTierOneAdjustments.Remove(nextAdjustment.GetType().Name);
                        }
                        nextAdjustment.parent = es;
                        nextAdjustment.ProcessAdjustment(this);
                        // Add throws on a second entry for the same id. The Updatable filters are
                        // what keep that from happening.
                        currentMiniEvent.tierOneAdjustments.Add(es.entityId, nextAdjustment);
                        foreach (var newObject in nextAdjustment.newObjects)
                        {
                            // Objects spawned by an object belong to that object's owning unit,
                            // not to the object itself.
                            var parent = (AbilityObjectSerializable)nextAdjustment.parent;
                            this.AddBattleObject(parent.parent, newObject.Item2);
                            this.LogDebug("added object " + newObject.Item2.entityId);
                        }
                    }
                }
                // After the object's step, units sharing its tile get a waiting collision
                // resolved.
                var pos = new HexCoordinates(es.gridX, es.gridZ);
                this.HandlePlayerOnPlayerCollisions(currentMiniEvent, pos);
            }
            foreach (var es in unitEntities)
            {
                var storedTierOneAdjustments = es.storedTierOneAdjustments;
                if (storedTierOneAdjustments.Count > 0)
                {
                    List<TierOneAdjustment> adjustments = null;
                    // A unit takes one kind per mini event, picked by fixed priority: collision,
                    // dissipate, knockback, teleport, next turn, post next turn, then ability. A
                    // collision queued beside an ability action runs first, and the ability waits
                    // for the next mini event.
                    if (storedTierOneAdjustments.ContainsKey(typeof(CollisionAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(CollisionAdjustment).Name];
                    }
                    else if (storedTierOneAdjustments.ContainsKey(typeof(DissipateAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(DissipateAdjustment).Name];
                    }
                    else if (storedTierOneAdjustments.ContainsKey(typeof(KnockbackAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(KnockbackAdjustment).Name];
                    }
                    else if (storedTierOneAdjustments.ContainsKey(typeof(TeleportAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(TeleportAdjustment).Name];
                    }
                    else if (storedTierOneAdjustments.ContainsKey(typeof(NextTurnAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(NextTurnAdjustment).Name];
                    }
                    else if (storedTierOneAdjustments.ContainsKey(typeof(PostNextTurnAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(PostNextTurnAdjustment).Name];
                    }
                    else if (storedTierOneAdjustments.ContainsKey(typeof(AbilityAdjustment).Name))
                    {
                        adjustments = storedTierOneAdjustments[typeof(AbilityAdjustment).Name];
                    }
                    if (adjustments != null)
                    {
                        var nextAdjustment = adjustments[0];
                        adjustments.RemoveAt(0);
                        if (adjustments.Count <= 0)
                        {
                            es.storedTierOneAdjustments.Remove(nextAdjustment.GetType().Name);
                        }
                        nextAdjustment.parent = es;
                        nextAdjustment.ProcessAdjustment(this);
                        if (nextAdjustment.tileFacing != null)
                        {
                            nextAdjustment.parent.hexDirection = (DirectionUtility.sideHexagonDirections)nextAdjustment.tileFacing;
                        }
                        currentMiniEvent.tierOneAdjustments.Add(es.entityId, nextAdjustment);
                        foreach (var newObject in nextAdjustment.newObjects)
                        {
                            this.AddBattleObject((BattleUnitSerializable)nextAdjustment.parent, newObject.Item2);
                            this.LogDebug("added object " + newObject.Item2.entityId);
                        }
                    }
                    else
                    {
                        // An unrecognised kind would never be consumed and would keep returning
                        // from UpdatableUnits, so the loop here and in CreateMiniEvents would
                        // never end. Clearing the store ends it.
                        Debug.Log("shouldn't happen");
                        es.storedTierOneAdjustments.Clear();
                    }
                }
                {
                    // Runs for every unit taken in this pass. CreateMiniEvents resets
                    // processedMiniEventPos to -1 afterwards.
                    var pos = new HexCoordinates(es.gridX, es.gridZ);
                    this.HandlePlayerOnPlayerCollisions(currentMiniEvent, pos);
                    es.processedMiniEventPos = this.miniEventPos;
                }
            }

            unitEntities = this.UpdatableUnits(currentMiniEvent);
            objectEntities = this.UpdatableObjects(currentMiniEvent);
        }
        // Tier two starts only once tier one has settled. It repeats while any entity still has
        // tier-two work, so adjustments queued during a pass are handled in this same mini event.
        var entities = this.entitiesWithTierTwoAdjustments();
        while (entities != null && entities.Count > 0)
        {
            foreach (var entity in entities)
            {
                var adjustments = new List<TierTwoAdjustment>();
                // Per entity, the order is post-movement, then damage, then effects. Only the
                // first post-movement entry is processed before the whole list is dropped. Damage
                // and effect lists are processed in full.
                if (entity.storedTierTwoAdjustments.ContainsKey(typeof(PostMovementAdjustment).Name))
                {
                    var adjustment = (PostMovementAdjustment)entity.storedTierTwoAdjustments[typeof(PostMovementAdjustment).Name][0];
                    adjustment.ProcessAdjustment(this);
                    adjustments.Add(adjustment);
                    entity.storedTierTwoAdjustments.Remove(typeof(PostMovementAdjustment).Name);
                }
                if (entity.storedTierTwoAdjustments.ContainsKey(typeof(DamageAdjustment).Name))
                {
                    var damageAdjustments = entity.storedTierTwoAdjustments[typeof(DamageAdjustment).Name];
                    for (var i = 0; i < damageAdjustments.Count; ++i)
                    {
                        var adjustment = damageAdjustments[i];
                        adjustment.ProcessAdjustment(this);
                        adjustments.Add(adjustment);
                    }
                    entity.storedTierTwoAdjustments.Remove(typeof(DamageAdjustment).Name);
                }
                if (entity.storedTierTwoAdjustments.ContainsKey(typeof(EffectAdjustment).Name))
                {
                    var effectAdjustments = entity.storedTierTwoAdjustments[typeof(EffectAdjustment).Name];
                    for (var i = 0; i < effectAdjustments.Count; ++i)
                    {
                        var adjustment = effectAdjustments[i];
                        adjustment.ProcessAdjustment(this);
                        adjustments.Add(adjustment);
                    }
                    entity.storedTierTwoAdjustments.Remove(typeof(EffectAdjustment).Name);
                }
                // Results accumulate per entity across repeats of the loop, so one entity can
                // gather several tier-two entries in one mini event.
                if (!currentMiniEvent.tierTwoAdjustments.ContainsKey(entity.entityId))
                {
                    currentMiniEvent.tierTwoAdjustments.Add(entity.entityId, new List<TierTwoAdjustment>());
                }
                currentMiniEvent.tierTwoAdjustments[entity.entityId].AddRange(adjustments);
            }
            entities = this.entitiesWithTierTwoAdjustments();
        }
        foreach (var pair in this.battleUnits)
        {
            var bus = pair.Value;

            // Delayed tier-one adjustments become due only after this mini event is complete, so
            // they start in the next one at the earliest. Same-kind lists are appended behind work
            // already queued.
            foreach (var kvp in bus.storedDelayedTierOneAdjustments)
            {
                if (!bus.storedTierOneAdjustments.ContainsKey(kvp.Key))
                {
                    bus.storedTierOneAdjustments.Add(kvp.Key, new List<TierOneAdjustment>());
                }
                bus.storedTierOneAdjustments[kvp.Key].AddRange(kvp.Value);
            }
            bus.storedDelayedTierOneAdjustments.Clear();
            
            // Only the first death adjustment is processed and the rest of tier three is
            // discarded, so a unit killed twice in one mini event dies once.
            if (bus.storedTierThreeAdjustments.Count > 0)
            {
                if (bus.storedTierThreeAdjustments.ContainsKey(typeof(DeathAdjustment).Name))
                {
                    var adjustment = bus.storedTierThreeAdjustments[typeof(DeathAdjustment).Name][0];
                    adjustment.ProcessAdjustment(this);
                    currentMiniEvent.tierThreeAdjustments.Add(bus.unitId, adjustment);
                }
                bus.storedTierThreeAdjustments.Clear();
            }
        }

        // Objects promote their delayed tier-one adjustments the same way.
        foreach (var pair in this.battleObjects)
        {
            var mo = pair.Value;

            foreach (var kvp in mo.storedDelayedTierOneAdjustments)
            {
                if (!mo.storedTierOneAdjustments.ContainsKey(kvp.Key))
                {
                    mo.storedTierOneAdjustments.Add(kvp.Key, new List<TierOneAdjustment>());
                }
                mo.storedTierOneAdjustments[kvp.Key].AddRange(kvp.Value);
            }
            mo.storedDelayedTierOneAdjustments.Clear();
        }
    }
    /// <summary>
    /// Acts only when two or more units share the tile. Each eligible unit processes its first
    /// waiting collision with a DECELERATE vector, and the result is recorded for this mini event.
    /// The id list is copied first because processing can move units, which changes playerPositions
    /// during the loop.
    /// </summary>
    private void HandlePlayerOnPlayerCollisions(MiniEvent currentMiniEvent, HexCoordinates gridPos)
    {
        if (this.playerPositions.ContainsKey(gridPos))
        {
            var unitIds = new List<int>();
            unitIds.AddRange(this.playerPositions[gridPos]);
            if (unitIds.Count > 1)
            {
                foreach (var unitId in unitIds)
                {
                    var bus = this.battleUnits[unitId];
                    // A unit that already took its tier-one adjustment in this mini event keeps the
                    // collision for the next one, as UpdatableUnits leaves it out.
                    if (bus.storedTierOneAdjustments.ContainsKey(typeof(CollisionAdjustment).Name) && !currentMiniEvent.tierOneAdjustments.ContainsKey(bus.unitId))
                    {
                        var adjustments = bus.storedTierOneAdjustments[typeof(CollisionAdjustment).Name];
                        if (adjustments.Count > 0)
                        {
                            var oneAdjustment = adjustments[0];
                            oneAdjustment.parent = bus;
                            var tv = new TranslatorVector();
                            tv.moveType = MoveType.DECELERATE;
                            oneAdjustment.tileAdjustment = tv;
                            oneAdjustment.ProcessAdjustment(this);
                            // Removing by type name drops the unit's entire collision list, so any
                            // further queued collisions for it are discarded.
                            bus.storedTierOneAdjustments.Remove(oneAdjustment.GetType().Name);
                            currentMiniEvent.tierOneAdjustments.Add(bus.unitId, oneAdjustment);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// How a move treats occupied tiles. BLOCK_ALL stops before any tile holding a unit. ALLOW and
    /// BLINK enter it and then run collision checks. ROLL enters without collision checks, and
    /// MoveEntityThroughLine afterwards backs the entity off to a tile no other unit holds.
    /// </summary>
    public enum UnitCollisionBehavior { BLOCK_ALL, ALLOW, BLINK, ROLL }
    /// <summary>
    /// Walks the whole line, blocking at any unit.
    /// </summary>
    public SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> MoveEntityThroughLine(EntitySerializable es, TranslatorVector tv, bool giveRestOfLine)
    {
        return MoveEntityThroughLine(es, tv, giveRestOfLine, 0);
    }

    /// <summary>
    /// Moves an entity step by step along the line its force describes and stops at the first
    /// blocked step. Tiles are returned by indicator: MOVE for tiles entered, PLAYER_BLOCK and
    /// ERROR_HEIGHT for where it stopped, and AUXILLIARY for the reachable rest of the line when
    /// giveRestOfLine is set. howFar 0 means to the line's end. tv.actualMovement gets the net
    /// shift and locomotion hooks run.
    /// </summary>
    public SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> MoveEntityThroughLine(EntitySerializable es, TranslatorVector tv, bool giveRestOfLine, int howFar, MoveDirection startingPosSubtraction, UnitCollisionBehavior upcb)
    {
        var lineTiles = new List<HexCoordinates>();
        if (startingPosSubtraction == null)
        {
            startingPosSubtraction = new MoveDirection(0, 0);
        }
        var startPos = new HexCoordinates(es.gridX, es.gridZ);
        // startingPosSubtraction lets the line begin behind the entity. With the entity at 3,4 and
        // subtraction 1,0, the line starts at 2,4 and pushVal is 1. Step i then follows line tile
        // i + 1, so the entity continues from where it stands.
        var lineStart = new HexCoordinates(es.gridX - startingPosSubtraction.xDisplace, es.gridZ - startingPosSubtraction.zDisplace);
        var endPos = tv.force.newHexCoordinates(lineStart);
        var currentPos = new HexCoordinates(es.gridX, es.gridZ);
        var pushVal = HexCoordinates.DistanceBetweenTwoCoordinates(lineStart, currentPos);
        var returnDict = new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>();
        var hitDir = DirectionUtility.getSideDirectionFromCoordinates(lineStart, endPos, tv.force.endTileFacing);
        if (giveRestOfLine)
        {
            lineTiles = this.GetInfiniteLineIgnoreEverything(lineStart, endPos, hitDir);
        }
        else
        {
            lineTiles = this.GetLineIgnoreEverything(lineStart, endPos, hitDir);
        }
        // With the start at index 0, line index k is k steps from the start and lines up with
        // pushVal.
        lineTiles.Insert(0, lineStart);
        var howFarForReal = howFar;
        if (howFar == 0)
        {
            howFarForReal = lineTiles.Count - 1;
        }
        // A unit that can't move takes no steps, but still gets rest-of-line tiles, actualMovement
        // and locomotion hooks.
        if (es is BattleUnitSerializable && !((BattleUnitSerializable)es).canMove)
        {
            howFarForReal = 0;
        }
        var calculatedCount = 0;
        for (int i = 1; i <= howFarForReal; i++)
        {
            var lineIndex = i + pushVal;
            // Only the offset between consecutive line tiles is used, applied to the entity's
            // current tile, so the entity traces the line's shape step by step.
            var newDir = new MoveDirection((sbyte)(lineTiles[lineIndex].x - lineTiles[lineIndex - 1].x), (sbyte)(lineTiles[lineIndex].z - lineTiles[lineIndex - 1].z));
            var stepFrom = new HexCoordinates(es.gridX, es.gridZ);
            var newPos = newDir.newHexCoordinates(stepFrom);
            // Holds the line index of the last step tried, whether or not it was blocked.
            calculatedCount = i + pushVal;
            var blocked = this.MoveEntityBackend(es, newPos, tv.jump, tv.fall, returnDict, upcb);
            if (blocked)
            {
                break;
            }
        }
        // While another unit holds the tile reached, that tile moves from MOVE to PLAYER_BLOCK and
        // the entity backs up one line tile. Entering tiles 1, 2 and 3 with units on 2 and 3
        // leaves it on 1, with 3 and 2 reported blocked.
        if (upcb == UnitCollisionBehavior.ROLL)
        {
            var rollPos = new HexCoordinates(es.gridX, es.gridZ);
            while (GetOtherUnitAtCoordinates(rollPos, es.entityId) != null)
            {
                calculatedCount--;
                returnDict[TileIndicatorUtility.tileIndicatorType.MOVE].Remove(rollPos);
                if (!returnDict.ContainsKey(TileIndicatorUtility.tileIndicatorType.PLAYER_BLOCK))
                {
                    returnDict.Add(TileIndicatorUtility.tileIndicatorType.PLAYER_BLOCK, new List<HexCoordinates>());
                }
                returnDict[TileIndicatorUtility.tileIndicatorType.PLAYER_BLOCK].Add(rollPos);
                rollPos = new HexCoordinates(lineTiles[calculatedCount].X, lineTiles[calculatedCount].Z);
            }
            // The position is written only once a free tile is found, and occupancy is refreshed
            // from the tile reached during the steps.
            var oldPos = new HexCoordinates(es.gridX, es.gridZ);
            es.gridX = rollPos.X;
            es.gridZ = rollPos.Z;
            this.RefreshPositionMap(oldPos, es);
        }

        // After the last step tried, line tiles are listed as AUXILLIARY while they are on the
        // board and not already entered. Each check looks one tile ahead: the first tile outside
        // jump and fall of the one before ends the list and is not included.
        if (giveRestOfLine)
        {
            if (!returnDict.ContainsKey(TileIndicatorUtility.tileIndicatorType.AUXILLIARY))
            {
                returnDict.Add(TileIndicatorUtility.tileIndicatorType.AUXILLIARY, new List<HexCoordinates>());
            }
            var moveArray = new List<HexCoordinates>();
            if (returnDict.ContainsKey(TileIndicatorUtility.tileIndicatorType.MOVE))
            {
                moveArray = returnDict[TileIndicatorUtility.tileIndicatorType.MOVE];
            }
            for (int j = calculatedCount + 1; j < lineTiles.Count; j++)
            {
                var newPos = new HexCoordinates(lineTiles[j].X, lineTiles[j].Z);
                if (!moveArray.Contains(newPos) && this.map.Contains(newPos))
                {
                    returnDict[TileIndicatorUtility.tileIndicatorType.AUXILLIARY].Add(newPos);
                }

                if (j == lineTiles.Count - 1)
                {
                    continue;
                }
                var basePos = new HexCoordinates(lineTiles[j + 1].X, lineTiles[j + 1].Z);
                if (!this.TileHeightOkay(newPos, basePos, tv.jump, tv.fall))
                {
                    break;
                }
            }
        }
        // tv.actualMovement is the net shift from the starting tile to the final one, so it
        // already reflects any ROLL back-off.
        var finalPos = new HexCoordinates(es.gridX, es.gridZ);
        tv.actualMovement = HexCoordinates.MoveDirectionBetweenTwoCoordinates(startPos, finalPos);
        this.OnLocomotion(es, startPos, finalPos);
        return returnDict;
    }

    /// <summary>
    /// Only units get locomotion hooks, in the order buffs, debuffs, passives. The call happens
    /// even when start and end are the same tile.
    /// </summary>
    public void OnLocomotion(EntitySerializable es, HexCoordinates startPos, HexCoordinates endPos)
    {
        if (es is BattleUnitSerializable)
        {
            var bus = (BattleUnitSerializable)es;
            foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in bus.buffs)
            {
                foreach (Effect ef in entry.Value)
                {
                    ef.OnLocomotion(startPos, endPos, this, bus);
                }
            }
            foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in bus.debuffs)
            {
                foreach (Effect ef in entry.Value)
                {
                    ef.OnLocomotion(startPos, endPos, this, bus);
                }
            }
            foreach (var ef in bus.passives)
            {
                ef.OnLocomotion(startPos, endPos, this, bus);
            }
        }
    }

    /// <summary>
    /// The full overload turns the null offset into 0,0.
    /// </summary>
    public SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> MoveEntityThroughLine(EntitySerializable es, TranslatorVector tv, bool giveRestOfLine, int howFar)
    {
        return this.MoveEntityThroughLine(es, tv, giveRestOfLine, howFar, null, UnitCollisionBehavior.BLOCK_ALL);
    }

    /// <summary>
    /// Jumps straight to the force's destination in a single backend step. Only the destination's
    /// height relative to the start, and its occupancy under ucb, are checked, never the tiles
    /// between. The default ALLOW lets it land on a unit, and CheckForCollisions then settles the
    /// overlap.
    /// </summary>
    public SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> MoveUnitTeleport(BattleUnitSerializable bus, TranslatorVector tv, UnitCollisionBehavior ucb = UnitCollisionBehavior.ALLOW)
    {
        var gridPos = new HexCoordinates(bus.gridX, bus.gridZ);
        var newPos = tv.force.newHexCoordinates(gridPos);
        var returnDict = new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>();
        this.MoveEntityBackend(bus, newPos, tv.jump, tv.fall, returnDict, ucb);
        var endPos = new HexCoordinates(bus.gridX, bus.gridZ);
        tv.actualMovement = HexCoordinates.MoveDirectionBetweenTwoCoordinates(gridPos, endPos);
        this.OnLocomotion(bus, gridPos, endPos);
        return returnDict;
    }

    public bool MoveUnitBackend(BattleUnitSerializable bus, HexCoordinates finalPos, int jump, int fall, Dictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> moveDict)
    {
        return this.MoveEntityBackend(bus, finalPos, jump, fall, moveDict, UnitCollisionBehavior.BLOCK_ALL);
    }


    /// <summary>
    /// Makes one movement step and returns true when the entity is stopped. That happens when the
    /// target's height lies outside jump and fall (ERROR_HEIGHT), when the target holds a unit
    /// under BLOCK_ALL (PLAYER_BLOCK), or when a collision there blocks. Otherwise the entity moves
    /// and the tile is added to MOVE. With jump 1 and fall 2, a rise of 2 is refused and a drop of
    /// 2 allowed.
    /// </summary>
    public bool MoveEntityBackend(EntitySerializable es, HexCoordinates finalPos, int jump, int fall, Dictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> moveDict, UnitCollisionBehavior pcb)
    {
        var movingPos = new HexCoordinates(es.gridX, es.gridZ);
        if (!this.TileHeightOkay(movingPos, finalPos, jump, fall))
        {
            if (!moveDict.ContainsKey(TileIndicatorUtility.tileIndicatorType.ERROR_HEIGHT))
            {
                moveDict.Add(TileIndicatorUtility.tileIndicatorType.ERROR_HEIGHT, new List<HexCoordinates>());
            }
            moveDict[TileIndicatorUtility.tileIndicatorType.ERROR_HEIGHT].Add(finalPos);
            return true;
        }
        // Dead and blinking units are absent from playerPositions, so they never block here.
        if (pcb == UnitCollisionBehavior.BLOCK_ALL && playerPositions.ContainsKey(finalPos))
        {
            if (!moveDict.ContainsKey(TileIndicatorUtility.tileIndicatorType.PLAYER_BLOCK))
            {
                moveDict.Add(TileIndicatorUtility.tileIndicatorType.PLAYER_BLOCK, new List<HexCoordinates>());
            }
            moveDict[TileIndicatorUtility.tileIndicatorType.PLAYER_BLOCK].Add(finalPos);
            return true;
        }
        else
        {
            es.gridX = finalPos.X;
            es.gridZ = finalPos.Z;
            this.RefreshPositionMap(movingPos, es);
        }
        movingPos = new HexCoordinates(es.gridX, es.gridZ);
        if (!moveDict.ContainsKey(TileIndicatorUtility.tileIndicatorType.MOVE))
        {
            moveDict.Add(TileIndicatorUtility.tileIndicatorType.MOVE, new List<HexCoordinates>());
        }
        moveDict[TileIndicatorUtility.tileIndicatorType.MOVE].Add(movingPos);
        // A rolling entity skips collision handling, because MoveEntityThroughLine resolves shared
        // tiles by backing off instead.
        if (pcb == UnitCollisionBehavior.ROLL)
        {
            return false;
        }
        // A unit with at least one blinking buff passes through without collisions.
        if (es is BattleUnitSerializable && ((BattleUnitSerializable)es).buffs.TryGetValue(EffectUtility.EffectEnum.BLINKING, out var blinks) && blinks.Count > 0)
        {
            return false;
        }
        return CheckForCollisions(es);
    }

    /// <summary>
    /// Puts the moving entity together with what it now shares a tile with, and lets
    /// CollisionHandler settle them. true means the movement is blocked. For a moving unit, objects
    /// on the tile join the handler. Another unit does not join; it gets a CollisionAdjustment
    /// queued for ApplyAdjustments instead. For an object, every unit on the tile joins. A lone
    /// entity returns false without calling the handler.
    /// </summary>
    public bool CheckForCollisions(EntitySerializable es)
    {
        var pos = new HexCoordinates(es.gridX, es.gridZ);
        var blobs = new List<EntitySerializable>();
        blobs.Add(es);
        var hitBlock = false;
        if (es is BattleUnitSerializable)
        {
            if (this.playerPositions.ContainsKey(pos))
            {
                // Only the first other unit listed on the tile gets a collision queued.
                var bus = this.GetOtherUnitAtCoordinates(pos, es.entityId);
                if (bus != null)
                {
                    var ca = new CollisionAdjustment();
                    // A vector to write the skid into, for a collision that waits for the next mini
                    // event and so is processed by ApplyAdjustments.
                    ca.tileAdjustment = new TranslatorVector();
                    ca.directionPreference = es.hexDirection;
                    ca.parent = bus;
                    bus.AddTierOneAdjustment(ca);
                }
            }
            if (this.objectPositions.ContainsKey(pos))
            {
                foreach (var objectId in this.objectPositions[pos])
                {
                    if (this.battleObjects.ContainsKey(objectId))
                    {
                        var mo = this.battleObjects[objectId];
                        blobs.Add(mo);
                    }
                }
            }
        }
        else if (es is AbilityObjectSerializable)
        {
            if (this.playerPositions.ContainsKey(pos))
            {
                foreach (var bus in this.GetUnitsAtCoordinates(pos))
                {
                    blobs.Add(bus);
                }
            }
        }
        if (blobs.Count > 1)
        {
            var ch = new CollisionHandler(blobs);
            hitBlock = ch.HandleCollision(this);
        }
        return hitBlock;
    }

    public List<BattleUnitSerializable> GetUnitsAtCoordinates(HexCoordinates gridPos)
    {
        return GetOtherUnitsAtCoordinates(gridPos, -1);
    }

    /// <summary>
    /// Returns every unit listed on the tile except exclusionId. GetUnitsAtCoordinates passes -1 as
    /// the exclusion.
    /// </summary>
    public List<BattleUnitSerializable> GetOtherUnitsAtCoordinates(HexCoordinates gridPos, int exclusionId)
    {
        var returnUnits = new List<BattleUnitSerializable>();
        if (this.playerPositions.ContainsKey(gridPos))
        {
            foreach (var unitId in this.playerPositions[gridPos])
            {
                if (unitId != exclusionId)
                {
                    returnUnits.Add(this.battleUnits[unitId]);
                }
            }
        }
        return returnUnits;
    }

    public BattleUnitSerializable GetUnitAtCoordinates(HexCoordinates gridPos)
    {
        return GetOtherUnitAtCoordinates(gridPos, -1);
    }

    /// <summary>
    /// Returns the first unit listed on the tile other than the excluded one, or null. It first
    /// checks that the first listed unit really stands there and throws if not. A position changed
    /// without RefreshPositionMap therefore surfaces here instead of returning the wrong unit.
    /// </summary>
    public BattleUnitSerializable GetOtherUnitAtCoordinates(HexCoordinates gridPos, int exclusionId)
    {
        if (this.playerPositions.ContainsKey(gridPos))
        {
            var firstId = this.playerPositions[gridPos][0];
            if (this.battleUnits[firstId].gridX != gridPos.X || this.battleUnits[firstId].gridZ != gridPos.Z)
            {
                this.LogDebug("there was a huge problem updating coordinates");
                throw new Exception("there was a huge problem updating coordinates");
            }
            foreach (var unitId in this.playerPositions[gridPos])
            {
                if (unitId != exclusionId)
                {
                    return this.battleUnits[unitId];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when all six neighbors fail. Directions are angle values, which is why adding
    /// 60 and clamping gives the next side. A neighbor qualifies when it is on the board, absent
    /// from playerPositions and passes TileHeightOkayKnockback.
    /// </summary>
    public HexCoordinates GetFirstAvailableFreeTile(HexCoordinates startPos, DirectionUtility.sideHexagonDirections defaultDirection)
    {
        // The search starts on the given side and turns 60 degrees after each side that is off the
        // board, taken or too high to reach.
        var currentDirection = (int)defaultDirection;
        for (var i = 0; i < 6; i++)
        {
            var curDir = (DirectionUtility.sideHexagonDirections)currentDirection;
            var neighborCoords = HexCoordinates.GetNeighborCoords(startPos, curDir);

            if (this.map.Contains(neighborCoords))
            {
                var neighborHighest = this.map.GetHighestTile(neighborCoords);
                var startHighest = this.map.GetHighestTile(startPos);
                if (!this.playerPositions.ContainsKey(neighborCoords) && this.TileHeightOkayKnockback(startHighest, neighborHighest))
                {
                    return neighborCoords;
                }
            }
            currentDirection = (int)RotationUtility.ClampAngle(currentDirection + 60);
        }
        return null;
    }

    /// <summary>
    /// Returns each tile that playerPositions lists with more than one unit. The lists are the
    /// map's own objects, not copies, so editing them edits the occupancy map.
    /// </summary>
    public Dictionary<HexCoordinates, List<int>> getCollisions(HexCoordinates checkPos)
    {
        var collisions = new Dictionary<HexCoordinates, List<int>>();
        foreach (var keyVal in this.playerPositions)
        {
            if (keyVal.Value.Count > 1)
            {
                collisions.Add(keyVal.Key, keyVal.Value);
            }
        }
        return collisions;
    }

    /// <summary>
    /// Recounts occupancy from unit positions rather than playerPositions, using only living,
    /// deployed units, and returns tiles holding two or more. Blinking units are counted here, so
    /// this can find overlaps the occupancy map leaves out.
    /// </summary>
    public Dictionary<HexCoordinates, List<BattleUnitSerializable>> getCollisions()
    {
        var units = new Dictionary<HexCoordinates, List<BattleUnitSerializable>>();
        var collisions = new Dictionary<HexCoordinates, List<BattleUnitSerializable>>();
        foreach (var pair in this.battleUnits)
        {
            BattleUnitSerializable bus = pair.Value;
            if (bus.health > 0 && unitTurnOrder.Contains(bus.unitId))
            {
                HexCoordinates gridPos = new HexCoordinates(bus.gridX, bus.gridZ);
                if (!units.ContainsKey(gridPos))
                {
                    units.Add(gridPos, new List<BattleUnitSerializable>());
                }
                units[gridPos].Add(bus);
            }
        }
        foreach (var pair in units)
        {
            if (pair.Value.Count > 1)
            {
                collisions.Add(pair.Key, pair.Value);
            }
        }
        return collisions;
    }



    public List<HexCoordinates> GetInfiniteLineIgnoreEverything(HexCoordinates startTile, HexCoordinates secondTile, DirectionUtility.sideHexagonDirections endTileDirection)
    {
        return GetInfiniteLineIgnoreEverything(startTile, secondTile, endTileDirection, 0);
    }

    /// <summary>
    /// Samples a straight world-space ray from startTile through secondTile, one tile per step,
    /// until it leaves the board. It returns the tiles after startTile. Each tile's startPoint and
    /// endPoint are the half-step positions on either side of it. The loop ends only at the first
    /// off-board tile once more than minRange tiles are gathered, and that off-board tile is kept
    /// as the last entry.
    /// </summary>
    public List<HexCoordinates> GetInfiniteLineIgnoreEverything(HexCoordinates startTile, HexCoordinates secondTile, DirectionUtility.sideHexagonDirections endTileDirection, int minRange)
    {
        // A ray aimed at its own start tile runs the way endTileDirection points, as
        // getSideDirectionFromCoordinates takes the same hex.
        if (startTile.Equals(secondTile))
        {
            secondTile = HexCoordinates.GetNeighborCoords(startTile, endTileDirection);
        }
        var distance = HexCoordinates.DistanceBetweenTwoCoordinates(startTile, secondTile);
        var startWorldPos = HexCoordinates.ToWorldPosition(startTile);
        var endWorldPos = HexCoordinates.ToWorldPosition(secondTile);
        // When the tiles lie on a diagonal, the end point is shifted 0.001 toward endTileDirection
        // so that samples do not fall exactly on shared edges.
        if (DirectionUtility.areHexagonsDiagonal(startTile, secondTile).HasValue)
        {
            endWorldPos = HexCoordinates.ToWorldPositionOffset(secondTile, endTileDirection, 0.001f);
        }
        var returnTiles = new List<HexCoordinates>();
        // With secondTile two steps away, sample i lies at i/2 of the way: 0.5, 1, 1.5 and so on
        // past the second tile.
        for (var i = 1; ; i++)
        {
            var position = Vector3.LerpUnclamped(startWorldPos, endWorldPos, (float)i / distance);
            var posBackward = Vector3.LerpUnclamped(startWorldPos, endWorldPos, (i - 0.5f) / distance);
            var posForward = Vector3.LerpUnclamped(startWorldPos, endWorldPos, (i + 0.5f) / distance);
            var nextPos = HexCoordinates.FromPosition(position);
            nextPos.startPoint = position;
            nextPos.endPoint = posForward;
            if (i != 1)
            {
                nextPos.startPoint = posBackward;
            }
            returnTiles.Add(nextPos);
            // The tile before the off-board one has its endPoint set to the off-board tile's
            // centre. Math.Max keeps the index at 0 when the very first sample is off the board.
            if (!this.map.Contains(nextPos) && returnTiles.Count > minRange)
            {
                returnTiles[Math.Max(i - 2, 0)].endPoint = position;
                break;
            }
        }
        return returnTiles;
    }

    /// <summary>
    /// Visible when every sampled tile up to endTile is on the board and within jump and fall of
    /// startTile itself, not of the tile before. A ridge higher than the start therefore blocks
    /// sight even if it could be climbed step by step.
    /// </summary>
    public bool CanSeeLine(HexCoordinates startTile, HexCoordinates endTile, DirectionUtility.sideHexagonDirections endTileDirection, int jump, int fall)
    {
        if (startTile == endTile)
        {
            return true;
        }
        var distance = HexCoordinates.DistanceBetweenTwoCoordinates(startTile, endTile);
        var startWorldPos = HexCoordinates.ToWorldPosition(startTile);
        var endWorldPos = HexCoordinates.ToWorldPosition(endTile);
        var startTileHighest = this.map.GetHighestTile(startTile);
        if (DirectionUtility.areHexagonsDiagonal(startTile, endTile).HasValue)
        {
            endWorldPos = HexCoordinates.ToWorldPositionOffset(endTile, endTileDirection, 0.001f);
        }
        var returnTiles = new List<HexCoordinates>();
        for (var i = 1; i <= distance; i++)
        {
            var position = Vector3.LerpUnclamped(startWorldPos, endWorldPos, (float)i / distance);
            var nextPos = HexCoordinates.FromPosition(position);
            if (!this.map.Contains(nextPos) || !this.TileHeightOkay(startTile, nextPos, jump, fall))
            {
                return false;
            }
            returnTiles.Add(nextPos);
        }
        returnTiles.Add(endTile);
        return true;
    }

    /// <summary>
    /// Unlike CanSeeLine, each sample is compared with the one before, so a gradual slope passes.
    /// Samples run strictly between the ends. endTile is appended without a height check, and only
    /// when nothing cut the line first.
    /// </summary>
    public List<HexCoordinates> GetLineConsiderHeight(HexCoordinates startTile, HexCoordinates endTile, DirectionUtility.sideHexagonDirections endTileDirection, int jump, int fall)
    {
        var distance = HexCoordinates.DistanceBetweenTwoCoordinates(startTile, endTile);
        var startWorldPos = HexCoordinates.ToWorldPosition(startTile);
        var endWorldPos = HexCoordinates.ToWorldPosition(endTile);
        var highestTile = this.map.GetHighestTile(startTile);
        var previousHeight = highestTile;
        if (DirectionUtility.areHexagonsDiagonal(startTile, endTile).HasValue)
        {
            endWorldPos = HexCoordinates.ToWorldPositionOffset(endTile, endTileDirection, 0.001f);
        }
        var returnTiles = new List<HexCoordinates>();
        for (var i = 1; i < distance; i++)
        {
            var position = Vector3.Lerp(startWorldPos, endWorldPos, (float)i / distance);
            highestTile = this.map.GetHighestTile(HexCoordinates.FromPosition(position));
            // The line is cut at the first tile that is off the board or out of height range of the
            // tile before it, and what was gathered up to there is returned.
            if (!this.map.Contains(highestTile) || !this.TileHeightOkay(previousHeight, highestTile, jump, fall))
            {
                return returnTiles;
            }
            returnTiles.Add(this.map.GetHighestTile(HexCoordinates.FromPosition(position)));
            previousHeight = highestTile;
        }
        returnTiles.Add(endTile);
        return returnTiles;
    }

    /// <summary>
    /// Knockback ignores the unit's own jump and fall. It may push up at most one level and down at
    /// most 99, and a missing top tile at either end fails.
    /// </summary>
    protected virtual bool TileHeightOkayKnockback(HexCoordinates startPos, HexCoordinates endPos)
    {
        if (this.map.GetHighestTile(startPos) == null || this.map.GetHighestTile(endPos) == null)
        {
            return false;
        }
        var heightOffset = HexCoordinates.HeightBetweenTwoCoordinates(this.map.GetHighestTile(endPos), this.map.GetHighestTile(startPos));
        return heightOffset <= 1 && heightOffset >= -99;
    }

    /// <summary>
    /// Samples one tile per step from just after startTile through endTile with no board or height
    /// checks. For a distance of 3, samples fall at one, two and three thirds of the way. The first
    /// tile's startPoint is its own centre rather than a half-step before it.
    /// </summary>
    public List<HexCoordinates> GetLineIgnoreEverything(HexCoordinates startTile, HexCoordinates endTile, DirectionUtility.sideHexagonDirections endTileDirection)
    {
        var distance = HexCoordinates.DistanceBetweenTwoCoordinates(startTile, endTile);
        var startWorldPos = HexCoordinates.ToWorldPosition(startTile);
        var endWorldPos = HexCoordinates.ToWorldPosition(endTile);
        var returnTiles = new List<HexCoordinates>();
        var nextPos = this.map.GetHighestTile(startTile);
        if (DirectionUtility.areHexagonsDiagonal(startTile, endTile).HasValue)
        {
            endWorldPos = HexCoordinates.ToWorldPositionOffset(endTile, endTileDirection, 0.001f);
        }
        for (var i = 1; i <= distance; i++)
        {
            var position = Vector3.Lerp(startWorldPos, endWorldPos, (float)i / distance);
            var posBeforeThis = Vector3.Lerp(startWorldPos, endWorldPos, (i - 0.5f) / distance);
            var posAfterThis = Vector3.Lerp(startWorldPos, endWorldPos, (i + 0.5f) / distance);
            nextPos = HexCoordinates.FromPosition(position);
            nextPos.startPoint = position;
            nextPos.endPoint = position;
            if (i != 1)
            {
                nextPos.startPoint = posBeforeThis;
            }
            if (i != distance - 1)
            {
                nextPos.endPoint = posAfterThis;
            }
            returnTiles.Add(nextPos);
        }
        return returnTiles;
    }

    /// <summary>
    /// Allows a move when the end's top tile is at most jump above and at most fall below the
    /// start's. With jump 2 and fall 3 from height 5, heights 2 through 7 pass. A position without
    /// a top tile fails.
    /// </summary>
    public virtual bool TileHeightOkay(HexCoordinates startPos, HexCoordinates endPos, int jump, int fall)
    {
        if (this.map.GetHighestTile(startPos) == null || this.map.GetHighestTile(endPos) == null)
        {
            return false;
        }
        var heightOffset = HexCoordinates.HeightBetweenTwoCoordinates(this.map.GetHighestTile(endPos), this.map.GetHighestTile(startPos));
        return heightOffset <= jump && heightOffset >= -1 * fall;
    }

    /// <summary>
    /// Picks the occupancy map by entity kind. Callers must write the new gridX and gridZ first and
    /// pass the tile that was left.
    /// </summary>
    public void RefreshPositionMap(HexCoordinates oldPos, EntitySerializable es)
    {
        if (es is BattleUnitSerializable)
        {
            this.RefreshPositionMap(oldPos, es, this.playerPositions);
        }
        if (es is AbilityObjectSerializable)
        {
            this.RefreshPositionMap(oldPos, es, this.objectPositions);
        }
    }

    /// <summary>
    /// Removes every copy of the id from oldPos, dropping the tile when its list empties. It then
    /// adds the id at the current tile for any object, or for a living, non-blinking unit. Passing
    /// the current tile as oldPos re-evaluates membership in place, as KillUnit and MoveGhost rely
    /// on. Moving from A onto B, where a unit already stands, leaves B listing both ids.
    /// </summary>
    public void RefreshPositionMap(HexCoordinates oldPos, EntitySerializable es, Dictionary<HexCoordinates, List<int>> positionMap)
    {
        var gp = new HexCoordinates(es.gridX, es.gridZ);
        if (positionMap.ContainsKey(oldPos))
        {
            positionMap[oldPos].RemoveAll(x => x == es.entityId);
            if (positionMap[oldPos].Count <= 0)
            {
                positionMap.Remove(oldPos);
            }
        }
        // A living unit that is blinking is left out of the occupancy map,
        // like a dead one.
        bool stealthed = es is BattleUnitSerializable
            && ((BattleUnitSerializable)es).health > 0
            && ((BattleUnitSerializable)es).buffs.TryGetValue(EffectUtility.EffectEnum.BLINKING, out var blinks) && blinks.Count > 0;
        if (es is AbilityObjectSerializable || (es is BattleUnitSerializable && ((BattleUnitSerializable)es).health > 0 && !stealthed))
        {
            if (!positionMap.ContainsKey(gp))
            {
                positionMap.Add(gp, new List<int>());
            }
            positionMap[gp].Add(es.entityId);
        }
    }

    /// <summary>
    /// Deployment order becomes turn order, since the id is appended to unitTurnOrder. Only tile
    /// 0,0,0 is cleared of an earlier entry for this id. Deploying the same unit twice lists it
    /// twice in the turn order.
    /// </summary>
    public void DeployUnit(int unitId, HexCoordinates hexCoord, DirectionUtility.sideHexagonDirections hexDirection)
    {
        var unit = this.battleUnits[unitId];
        unit.gridX = hexCoord.X;
        unit.gridZ = hexCoord.Z;
        unit.hexDirection = hexDirection;
        this.RefreshPositionMap(new HexCoordinates(0, 0, 0), unit, this.playerPositions);
        this.unitTurnOrder.Add(unitId);
    }

    /// <summary>
    /// The flat bonus applies before both multipliers. Base 10 with addedDamage 2,
    /// increasedPercentDamage 1.5 and moreDamage 1.2 gives (10 + 2) × 1.5 × 1.2 = 21.6.
    /// </summary>
    public float ApplyAttackModifierToDamage(float damage, BattleUnitSerializable attacker)
    {
        return (damage + attacker.addedDamage) * attacker.increasedPercentDamage * attacker.moreDamage;
    }

    /// <summary>
    /// Takes the angle from the attack origin to the defender's tile relative to the defender's
    /// facing. It counts as flanking when that angle lies within half of flankingArc of zero; a
    /// flankingArc of 120 accepts up to 60 either side. A null origin never flanks.
    /// </summary>
    public bool isFlanking(HexCoordinates attackOrigin, BattleUnitSerializable defender)
    {
        if (attackOrigin == null)
        {
            return false;
        }
        var standingTile = new HexCoordinates(defender.gridX, defender.gridZ);
        var hitAngle = DirectionUtility.GetAngleBetweenTwoHexagons(attackOrigin, standingTile);
        var facing = (int)defender.hexDirection;
        var angleDifference = RotationUtility.ClampAngle(hitAngle - facing);
        if (DirectionUtility.AngleDifferenceTwo(0, angleDifference) <= this.rules.flankingArc / 2f)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Passives come first, then buffs and debuffs by type. The result is a new list, so hooks may
    /// add or remove effects on the unit while callers iterate it.
    /// </summary>
    public static List<Effect> EffectsOn(BattleUnitSerializable unit)
    {
        var effects = new List<Effect>();
        effects.AddRange(unit.passives);
        foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in unit.buffs)
        {
            effects.AddRange(entry.Value);
        }

        foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> entry in unit.debuffs)
        {
            effects.AddRange(entry.Value);
        }

        return effects;
    }

    /// <summary>
    /// Comes from the job's metadata alone.
    /// </summary>
    public float MaxHealth(BattleUnitSerializable unit)
    {
        return this.rules.jobsMeta.jobMap[unit.job].maxHealth;
    }

    /// <summary>
    /// Base damage flows through the effects' OnDealingDamage/OnTakingDamage
    /// hooks (the mutable DamageEvent) before it is dealt.
    /// </summary>
    public float AddAttackDamage(float baseDamage, HexCoordinates attackOrigin, BattleUnitSerializable attacker, BattleUnitSerializable defender,
        bool applyAttackModifiers, bool applyDefenseModifiers, bool applyFriendlyFire, bool applyFlanking,
        AbilityUtility.DamageOriginType damageOriginType, int damageType)
    {
        // With no attacker the damage is ambient. Only the defender's lessDamage may apply, with
        // no hooks, flanking or friendly fire, and the amount is queued and returned at once.
        if (attacker == null)
        {
            var ambientAmount = applyDefenseModifiers ? baseDamage * defender.lessDamage : baseDamage;
            this.AddPureDamage(ambientAmount, defender, null);
            return ambientAmount;
        }
        var attackerTeam = this.GetTeamFromUnit(attacker);
        var defenderTeam = this.GetTeamFromUnit(defender);
        // Modifiers apply in a fixed order: the attacker's bonuses, the defender's lessDamage,
        // then flankingMultiplier. Base 10 raised to 12 by attack modifiers, with lessDamage 0.5
        // and a flanking multiplier of 1.5, reaches the hooks as 9.
        var amount = baseDamage;
        if (applyAttackModifiers)
        {
            amount = this.ApplyAttackModifierToDamage(amount, attacker);
        }
        if (applyDefenseModifiers)
        {
            amount *= defender.lessDamage;
        }
        var isFlanking = applyFlanking && attackOrigin != null && this.isFlanking(attackOrigin, defender);
        if (isFlanking)
        {
            amount *= this.rules.flankingMultiplier;
        }
        var evt = new DamageEvent(attacker, defender, amount, attackOrigin, isFlanking, damageOriginType, damageType);
        // An effect hook that deals damage re-enters this method. Once MAX_HOOK_DEPTH levels are
        // running, damage is still dealt but no further hooks fire, which stops effects from
        // triggering each other endlessly. The finally keeps the counter balanced if a hook
        // throws.
        if (this.hookDepth < MAX_HOOK_DEPTH)
        {
            this.hookDepth++;
            try
            {
                foreach (var attackerEffect in EffectsOn(attacker))
                {
                    attackerEffect.OnDealingDamage(this, evt);
                }
                // Once an attacker hook cancels, the defender's hooks are skipped. A cancel from
                // either side returns 0 with nothing queued.
                if (!evt.cancelled)
                {
                    foreach (var defenderEffect in EffectsOn(defender))
                    {
                        defenderEffect.OnTakingDamage(this, evt);
                    }
                }
            }
            finally
            {
                this.hookDepth--;
            }
        }
        if (evt.cancelled)
        {
            return 0f;
        }
        amount = evt.amount;
        // Friendly fire is judged on the amount after hooks, and self-hits are exempt. The
        // attacker takes amount × friendlyFirePenaltyMultiplier, and the ally's share is scaled by
        // friendlyFireMultiplier. For 20 with 0.5 and 0.25, that costs the attacker 10 and the
        // ally 5.
        if (applyFriendlyFire && attackerTeam == defenderTeam && attacker != defender)
        {
            var friendlyFirePenalty = amount * this.rules.friendlyFirePenaltyMultiplier;
            this.AddPureDamage(friendlyFirePenalty, attacker, attacker, damageOriginType, damageType);
            amount *= this.rules.friendlyFireMultiplier;
        }
        if (!this.previewUniverse)
        {
            this.LogDebug("attacker " + attacker.entityId + " hits defender " + defender.entityId + " for " + amount + " damage.");
        }
        // Damage is queued as a tier-two adjustment. Health changes only when ApplyAdjustments
        // processes it.
        this.AddPureDamage(amount, defender, attacker, damageOriginType, damageType);
        // The after-hooks see the amount actually queued, including any friendly-fire reduction.
        evt.amount = amount;
        if (this.hookDepth < MAX_HOOK_DEPTH)
        {
            this.hookDepth++;
            try
            {
                foreach (var attackerEffect in EffectsOn(attacker))
                {
                    attackerEffect.OnDealtDamage(this, evt);
                }
                foreach (var defenderEffect in EffectsOn(defender))
                {
                    defenderEffect.OnTookDamage(this, evt);
                }
            }
            finally
            {
                this.hookDepth--;
            }
        }
        return amount;
    }

    /// <summary>
    /// Healing resolves on the amount the effects let through, after
    /// OnTakingHealing and the other living units' OnOthersTakingHealing have
    /// had their say. A unit at 0 health is not healed.
    /// </summary>
    public float AddHealing(float amount, BattleUnitSerializable target, BattleUnitSerializable healer, AbilityUtility.DamageOriginType originType, int healType)
    {
        // Dead targets and non-positive amounts return 0 before any hook runs.
        if (target.health <= 0 || amount <= 0)
        {
            return 0f;
        }
        var evt = new HealEvent(healer, target, amount, originType, healType);
        if (this.hookDepth < MAX_HOOK_DEPTH)
        {
            this.hookDepth++;
            try
            {
                foreach (var targetEffect in EffectsOn(target))
                {
                    targetEffect.OnTakingHealing(this, evt);
                }
                // Living units on any team may adjust the heal through their effects. Once any
                // hook has cancelled, remaining onlookers are skipped.
                foreach (var pair in this.battleUnits)
                {
                    if (evt.cancelled || pair.Value == target || pair.Value.health <= 0)
                    {
                        continue;
                    }
                    foreach (var onlookerEffect in EffectsOn(pair.Value))
                    {
                        onlookerEffect.OnOthersTakingHealing(this, evt);
                    }
                }
            }
            finally
            {
                this.hookDepth--;
            }
        }
        if (evt.cancelled || evt.amount <= 0)
        {
            return 0f;
        }
        if (!this.previewUniverse)
        {
            this.LogDebug((healer != null ? "unit " + healer.entityId : "something") + " heals unit " + target.entityId + " for " + evt.amount);
        }
        // Healing is queued as negative damage, with MISCELLANEOUS origin and type 0, so it
        // resolves in the same tier-two pass as damage.
        this.AddPureDamage(-evt.amount, target, healer);
        return evt.amount;
    }

    /// <summary>
    /// Damage with no specific origin: MISCELLANEOUS and type 0.
    /// </summary>
    public void AddPureDamage(float damage, BattleUnitSerializable defender, BattleUnitSerializable attacker)
    {
        this.AddPureDamage(damage, defender, attacker, AbilityUtility.DamageOriginType.MISCELLANEOUS, 0);
    }

    /// <summary>
    /// Queues the damage on the defender as a DamageAdjustment with no modifiers or hooks. The
    /// attacker's id is recorded only when there is an attacker.
    /// </summary>
    public void AddPureDamage(float damage, BattleUnitSerializable defender, BattleUnitSerializable attacker,
        AbilityUtility.DamageOriginType damageOriginType, int damageType)
    {
        DamageAdjustment da = new DamageAdjustment();
        da.parent = defender;
        da.damage = damage;
        da.originType = damageOriginType;
        da.damageType = damageType;
        defender.AddTierTwoAdjustment(da);
        if (attacker != null)
        {
            da.attackerId = attacker.entityId;
        }
    }

    /// <summary>
    /// Includes every unit of each team of that type, whether dead or undeployed.
    /// </summary>
    public List<BattleUnitSerializable> GetTeamUnits(TeamUtility.TeamType teamType)
    {
        var teamUnits = new List<BattleUnitSerializable>();
        foreach (var battleTeam in this.battleTeams)
        {
            if (battleTeam.teamType == teamType)
            {
                foreach (var battlePlayer in battleTeam.battlePlayers)
                {
                    foreach (var battleUnit in battlePlayer.units)
                    {
                        teamUnits.Add(battleUnit);
                    }
                }
            }
        }
        return teamUnits;
    }

    /// <summary>
    /// Matches by unitId across all teams. An id found in no team throws.
    /// </summary>
    public TeamUtility.TeamType GetTeamFromUnit(BattleUnitSerializable unit)
    {
        foreach (var battleTeam in this.battleTeams)
        {
            foreach (var battlePlayer in battleTeam.battlePlayers)
            {
                foreach (var battleUnit in battlePlayer.units)
                {
                    if (battleUnit.unitId == unit.unitId)
                    {
                        return battleTeam.teamType;
                    }
                }
            }
        }
        throw new ArgumentNullException("unit " + unit.unitId + " is not a part of any team");
    }

    /// <summary>
    /// Same search by id as GetTeamFromUnit, but returns null when no player owns the unit.
    /// </summary>
    public BattlePlayerSerializable GetPlayerFromUnit(int unitId)
    {
        foreach (var battleTeam in this.battleTeams)
        {
            foreach (var battlePlayer in battleTeam.battlePlayers)
            {
                foreach (var battleUnit in battlePlayer.units)
                {
                    if (battleUnit.unitId == unitId)
                    {
                        return battlePlayer;
                    }
                }
            }
        }
        return null;
    }

    /*
        Runs a unit's chosen move and returns the mini events it produces.
    */
    public List<MiniEvent> ExecuteAction(Move move, int unitId)
    {
        // The move is stored as premove and notices restart. Action-begin effects may end the turn
        // early. Otherwise a held next-turn adjustment is released, owned objects update, and
        // effects may stop the action before the ability or facing change runs. Either way,
        // CreateMiniEvents resolves the queued adjustments into the returned events.
        var unit = this.battleUnits[unitId];
        unit.premove = move;
        this.notices = new List<BattleNotice>();

        // When action-begin damage would be lethal, the ability, object updates and next-turn
        // adjustment are all skipped, and only what is already queued resolves.
        if (this.ActionBeginEffects(unit))
        {
            return CreateMiniEvents();
        }
        if (unit.nextTurnAdjustment != null)
        {
            unit.AddTierOneAdjustment(unit.nextTurnAdjustment);
            unit.nextTurnAdjustment = null;
        }

        // An index loop rather than foreach, so a change to mapObjects during a hook does not
        // throw.
        for (int i = 0; i < unit.mapObjects.Count; ++i)
        {
            var key = unit.mapObjects[i];
            this.LogDebug("updating mapObject " + key + " for unit " + unitId);
            this.battleObjects[key].OnTurnBeginning();
        }

        var ability = unit.GetAbilityForAction(move.action);

        if (!ActionStopped(unit, move, ability))
        {
            if (ability != null)
            {
                // Other channels are interrupted only when an ability runs. A FACE action just
                // turns the unit.
                unit.InterruptOtherChannels(ability);
                ability.KickOffExecute(move, this, false);
            }
            else if (move.action == BattleUnitSerializable.UnitAction.FACE)
            {
                unit.hexDirection = move.moveDirection.endTileFacing;
            }
        }


        return CreateMiniEvents();
    }

    // Runs the unit's action-begin effects; true if the damage they queued
    // would finish off the unit, which then skips its action.
    private bool ActionBeginEffects(BattleUnitSerializable bus)
    {
        // Sums the unit's stored tier-two DamageAdjustments after the hooks, including any queued
        // earlier. Healing is negative damage and lowers the total. With health 10, queued 6 and 5
        // total 11, so the action is skipped; 6 and -2 total 4, so the unit acts.
        foreach (var effect in EffectsOn(bus))
        {
            effect.OnActionBegin(this);
        }
        if (!bus.storedTierTwoAdjustments.TryGetValue(typeof(DamageAdjustment).Name, out var damageAdjustments))
        {
            return false;
        }
        var total = 0f;
        foreach (DamageAdjustment damageAdjustment in damageAdjustments)
        {
            total += damageAdjustment.damage;
        }
        return total > 0 && bus.health - total <= 0;
    }

    /// <summary>
    /// ExecuteAction starts a new list per action. A list is created here if a notice arrives
    /// before one exists.
    /// </summary>
    public void AddNotice(int unitId, string text)
    {
        if (this.notices == null)
        {
            this.notices = new List<BattleNotice>();
        }
        this.notices.Add(new BattleNotice(unitId, text));
        if (!this.previewUniverse)
        {
            this.LogDebug("notice for unit " + unitId + ": " + text);
        }
    }

    /// <summary>
    /// Every effect's OnActing runs, because the results are or-ed rather than returned early. Any
    /// single true stops the action.
    /// </summary>
    private bool ActionStopped(BattleUnitSerializable unit, Move move, AbilityInstance ability)
    {
        var stop = false;
        foreach (Effect effect in EffectsOn(unit))
        {
            stop |= effect.OnActing(this, move, ability);
        }
        return stop;
    }

    /// <summary>
    /// Ids are gathered first and removed afterwards, because RemoveMapObject changes battleObjects
    /// and a dictionary can't change during foreach.
    /// </summary>
    public void WipeDeadMapObjects()
    {
        var idsToRemove = new List<int>();
        foreach (var pair in this.battleObjects)
        {
            if (pair.Value.health <= 0)
            {
                idsToRemove.Add(pair.Value.entityId);
            }
        }
        foreach (var id in idsToRemove)
        {
            this.RemoveMapObject(id);
        }
    }

    /// <summary>
    /// Runs ApplyAdjustments into a new MiniEvent for as long as any entity has queued work, with
    /// miniEventPos counting up from 0. With nothing queued, the list is empty. Afterwards dead
    /// units lose channelled state and any premove that is not a ghost move, so a ghost keeps its
    /// step for MoveGhost.
    /// </summary>
    public List<MiniEvent> CreateMiniEvents()
    {
        this.miniEventPos = 0;
        var loop = this.adjustmentsLeft();
        var nextMiniEvent = new MiniEvent();
        var miniEvents = new List<MiniEvent>();
        // The loop ends only when adjustmentsLeft is false, so each pass must consume some stored
        // work.
        while (loop)
        {
            this.ApplyAdjustments(nextMiniEvent);
            miniEvents.Add(nextMiniEvent);
            nextMiniEvent = new MiniEvent();
            loop = this.adjustmentsLeft();
            this.miniEventPos++;
        }
        foreach (var pair in this.battleUnits)
        {
            BattleUnitSerializable bus = pair.Value;
            if (bus.health <= 0 && bus.currentlyChanneledAbility() != null)
            {
                bus.abilityOne.clearState();
                bus.abilityTwo.clearState();
                bus.abilityThree.clearState();
                bus.abilityFour.clearState();
                bus.ultimate.clearState();
            }
            if (bus.health <= 0 && !Move.IsGhostMove(bus.premove))
            {
                bus.clientPremove = bus.confirmedPremove = null;
            }
        }
        this.ClearProcessedMiniEventFlagOnEntities();
        return miniEvents;
    }

    /// <summary>
    /// Resets the processedMiniEventPos flags once a CreateMiniEvents round is
    /// done, so they don't carry over into the next one.
    /// </summary>
    private void ClearProcessedMiniEventFlagOnEntities()
    {
        foreach (var unitPair in this.battleUnits)
        {
            unitPair.Value.processedMiniEventPos = -1;
        }
        foreach (var objectPair in this.battleObjects)
        {
            objectPair.Value.processedMiniEventPos = -1;
        }
    }

    /// <summary>
    /// True while any unit has stored adjustments of any tier, or any object has tier-one, delayed
    /// tier-one or tier-three adjustments.
    /// </summary>
    public bool adjustmentsLeft()
    {
        foreach (var pair in this.battleUnits)
        {
            BattleUnitSerializable bus = pair.Value;
            if (bus.storedTierOneAdjustments.Count > 0 || bus.storedDelayedTierOneAdjustments.Count > 0 || bus.storedTierTwoAdjustments.Count > 0 || bus.storedTierThreeAdjustments.Count > 0)
            {
                return true;
            }
        }
        foreach (var pair in this.battleObjects)
        {
            AbilityObjectSerializable mo = pair.Value;
            if (mo.storedTierOneAdjustments.Count > 0 || mo.storedDelayedTierOneAdjustments.Count > 0 || mo.storedTierThreeAdjustments.Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Units and objects together, sorted by entity id, so tier-two results come out in the same
    /// order regardless of dictionary order.
    /// </summary>
    public List<EntitySerializable> entitiesWithTierTwoAdjustments()
    {
        var entitiesWithAdjustments = new List<EntitySerializable>();
        foreach (var pair in this.battleUnits)
        {
            BattleUnitSerializable bus = pair.Value;
            if (bus.storedTierTwoAdjustments.Count > 0)
            {
                entitiesWithAdjustments.Add(bus);
            }
        }
        foreach (var pair in this.battleObjects)
        {
            AbilityObjectSerializable mo = pair.Value;
            if (mo.storedTierTwoAdjustments.Count > 0)
            {
                entitiesWithAdjustments.Add(mo);
            }
        }

        entitiesWithAdjustments = entitiesWithAdjustments.OrderBy(x => x.entityId).ToList();

        return entitiesWithAdjustments;
    }

    /// <summary>
    /// Objects with tier-one work that have not stepped in this mini event, in id order.
    /// ApplyAdjustments calls this again after each pass.
    /// </summary>
    public List<EntitySerializable> UpdatableObjects(MiniEvent currentMiniEvent)
    {
        var updatableObjects = new List<EntitySerializable>();
        foreach (var pair in this.battleObjects)
        {
            AbilityObjectSerializable mo = pair.Value;
            if (mo.storedTierOneAdjustments.Count > 0 && !currentMiniEvent.tierOneAdjustments.ContainsKey(mo.entityId))
            {
                updatableObjects.Add(mo);
            }
        }
        updatableObjects = updatableObjects.OrderBy(x => x.entityId).ToList();
        return updatableObjects;
    }

    /// <summary>
    /// Units with tier-one work that have not stepped in this mini event, in id order, so each
    /// takes at most one step per mini event.
    /// </summary>
    public List<EntitySerializable> UpdatableUnits(MiniEvent currentMiniEvent)
    {
        var updatableUnits = new List<EntitySerializable>();
        foreach (var pair in this.battleUnits)
        {
            BattleUnitSerializable bus = pair.Value;
            if (bus.storedTierOneAdjustments.Count > 0 && !currentMiniEvent.tierOneAdjustments.ContainsKey(bus.entityId))
            {
                updatableUnits.Add(bus);
            }
        }
        updatableUnits = updatableUnits.OrderBy(x => x.entityId).ToList();
        return updatableUnits;
    }

    /// <summary>
    /// Detaches the object from its owner, returns its id to the spell pool and removes it from
    /// battleObjects and its tile. It is kept in removedObjects under its id. An emptied tile list
    /// stays in objectPositions rather than being removed.
    /// </summary>
    public void RemoveMapObject(int entityId)
    {
        var mo = this.battleObjects[entityId];
        mo.parent.mapObjects.Remove(entityId);
        this.availableSpellIds.Add(entityId);
        this.battleObjects.Remove(entityId);
        var pos = new HexCoordinates(mo.gridX, mo.gridZ);
        if (this.objectPositions.ContainsKey(pos))
        {
            var tempList = this.objectPositions[pos];
            if (tempList != null && tempList.Contains(entityId))
            {
                tempList.Remove(entityId);
            }
        }
        this.removedObjects[entityId] = mo;
    }

    /// <summary>
    /// The copy gets this battle's rules, map, client flag and logger, and its scripts are bound.
    /// </summary>
    public override object CreateCopy()
    {
        var copy = (BattleSerializable)base.CreateCopy();
        copy.BindContext(this.rules, this.map, this.isNetworkedClient, this.debugLog);
        return copy;
    }

    /// <summary>
    /// Within this class, only END and POSTEND are tested, and both block new moves.
    /// </summary>
    public enum LevelPhaseType
    {
        PREBATTLE,
        PRECOUNTDOWN,
        COUNTDOWN,
        DEPLOYMENT,
        PRECHOOSEMOVE,
        CHOOSEMOVE,
        PREMOVE,
        POSTMOVE,
        END,
        POSTEND,
        AWAITSERVER
    }

    // A compact, deterministic snapshot of the units' state: id, health,
    // position and facing, in sorted id order.
    public string BuildSyncSummary()
    {
        // Health uses round-trip formatting and the invariant culture, so equal values give equal
        // text on any machine locale. Unit 3 with health 12.5 at 4,-2 facing 0 appends
        // "3:12.5:4:-2:0;".
        var sb = new System.Text.StringBuilder();
        foreach (var unitId in System.Linq.Enumerable.OrderBy(battleUnits.Keys, id => id))
        {
            var unit = battleUnits[unitId];
            sb.Append(unitId).Append(':')
              .Append(unit.health.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(':')
              .Append(unit.gridX).Append(':')
              .Append(unit.gridZ).Append(':')
              .Append((int)unit.hexDirection).Append(';');
        }
        return sb.ToString();
    }
}
