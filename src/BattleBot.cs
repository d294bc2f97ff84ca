/*
 * Drives one player's units in a hex battle from repeated Play calls, each given the milliseconds
 * passed since the last one and a thinking budget. In deployment it places one unit at a time
 * after a random delay. In the fighting phases it first steers fog-of-war ghosts, then plans the
 * unit whose turn comes soonest: it copies the battle, hides from the copy what its team cannot
 * see, lists candidate moves, plays each out on a further copy and scores damage dealt and taken
 * and where the unit ends up. One plan can span several Play calls through the thinking field, and
 * its best move goes out through the hands as a premove. Difficulty sets score noise, look-ahead,
 * rethinking and how many candidates are weighed.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// State lives between calls: remembered enemy positions under fog, cached walking distances,
/// deploy times and the roam target. Forget drops plans and ghost state but keeps all of those.
/// </summary>
public class BattleBot
{
    public readonly int playerId;

    /// <summary>
    /// When set, enemies in a playout attack their nearest foe with their first ability; otherwise
    /// they skip or go on channeling.
    /// </summary>
    public bool expectsAttacks;

    public readonly BotDifficulty difficulty;

    /// <summary>
    /// Added in Score for each enemy the playout kills, on top of the health it lost.
    /// </summary>
    const float KILL_BONUS = 40f;

    /// <summary>
    /// Health lost by units of the bot's own team is multiplied by this, so trading hits evenly
    /// still scores below zero.
    /// </summary>
    const float ALLY_DAMAGE_WEIGHT = 1.3f;

    /// <summary>
    /// Subtracted in Score for each unit of the bot's own team that dies in the playout.
    /// </summary>
    const float ALLY_DEATH_PENALTY = 60f;

    /// <summary>
    /// Upper bound on the turns PlayOut simulates, whoever acts in them.
    /// </summary>
    const int MAX_PLAYOUT_TURNS = 64;

    /// <summary>
    /// Caps how far away Targets aims, whatever range an ability has.
    /// </summary>
    const int MAX_AIM_DISTANCE = 8;

    /// <summary>
    /// Seeded once, and used for deploy delays and tiles, roam picks, candidate shuffling and score
    /// noise. The same seed with the same calls repeats the same choices.
    /// </summary>
    readonly System.Random random;

    /// <summary>
    /// Sum of every milliseconds argument passed to Play. Deploy times and Decision.sentAt are
    /// measured against it.
    /// </summary>
    float clock;

    /// <summary>
    /// The plan being worked on across Play calls, or null when none is under way.
    /// </summary>
    Decision thinking;

    /// <summary>
    /// An enemy not seen for more than this many turns is dropped from lastSeen by Look.
    /// </summary>
    const int MEMORY_TURNS = 20;

    /// <summary>
    /// After more than this many turns the roam target is picked again, even if it was never
    /// reached.
    /// </summary>
    const int ROAM_TURNS = 30;

    /// <summary>
    /// One roam target and its start turn, shared by all of this bot's units.
    /// </summary>
    int roamSinceTurn;
    HexCoordinates roamTo;

    /// <summary>
    /// The walk cache is emptied when it holds more than this many entries or when another map
    /// object is walked.
    /// </summary>
    const int MAX_WALKS = 512;
    BattleMap walkedMap;

    /// <summary>
    /// Added to the straight-line estimate in Steps when no walk links the two tiles, so
    /// unreachable enemies look far away.
    /// </summary>
    const int UNWALKABLE_STEPS = 30;

    /// <summary>
    /// Optional; it receives each playout error message.
    /// </summary>
    public Action<string> log;

    /// <summary>
    /// Counters and timings gathered for inspection. Nothing in this class reads them back.
    /// </summary>
    public int decisions;

    public int candidatesTried;

    public int playoutErrors;

    public double thinkingMilliseconds;

    public double copyMilliseconds;

    public double playoutMilliseconds;

    public BattleBot(int playerId, int seed) : this(playerId, seed, BotDifficulty.NORMAL)
    {
    }

    /// <summary>
    /// Budget the two-argument Play passes to Fight on each call.
    /// </summary>
    public float thinkMillisecondsPerStep = 4f;

    /// <summary>
    /// Each unit waits a random time between these two, in clock milliseconds, before it is
    /// deployed.
    /// </summary>
    public float minimumDeployDelay = 800f;
    public float maximumDeployDelay = 2500f;

    /// <summary>
    /// Each candidate's score gets a uniform random amount from zero up to this added, so
    /// near-equal moves are picked at random.
    /// </summary>
    public float scoreNoise = 1.5f;

    /// <summary>
    /// Extra turns of the planned unit, skipped or channeled, that PlayOut runs after the candidate
    /// move. With 1, the unit's move and its next turn are both played; with 0, only the move.
    /// </summary>
    public int followUpTurns = 1;

    /// <summary>
    /// A rethink only replaces the queued premove if the new best beats it by at least this much.
    /// </summary>
    public float changeMoveMargin = 2f;

    /// <summary>
    /// Whether a unit whose turn is the current one is planned again in POSTMOVE, starting from its
    /// queued premove.
    /// </summary>
    public bool rethinks = true;

    /// <summary>
    /// Fraction of the shuffled distinct candidates kept; Candidates never keeps fewer than three.
    /// </summary>
    public float movesConsidered = 1f;

    /// <summary>
    /// Clock time at which each undeployed unit is next due to be placed.
    /// </summary>
    readonly Dictionary<int, float> deployAt = new Dictionary<int, float>();

    /// <summary>
    /// Last finished plan per unit, used by NextDecision to tell whether a unit needs planning
    /// again.
    /// </summary>
    readonly Dictionary<int, Decision> decided = new Dictionary<int, Decision>();

    /// <summary>
    /// Where and on which turn each enemy was last seen, kept up by Look and used to place hidden
    /// enemies in planning copies.
    /// </summary>
    readonly Dictionary<int, HexCoordinates> lastSeen = new Dictionary<int, HexCoordinates>();
    readonly Dictionary<int, int> lastSeenOnTurn = new Dictionary<int, int>();

    /// <summary>
    /// Cached walking step counts, keyed by start tile, jump, fall and direction; see Walk.
    /// </summary>
    readonly Dictionary<string, Dictionary<HexCoordinates, int>> walks = new Dictionary<string, Dictionary<HexCoordinates, int>>();

    /// <summary>
    /// Holds no more than 20 messages; later errors are only counted.
    /// </summary>
    public readonly List<string> playoutErrorMessages = new List<string>();

    /// <summary>
    /// Per ghost, the turn its last step was sent for and the tile it is heading to, so other
    /// ghosts can keep away from it.
    /// </summary>
    readonly Dictionary<int, int> ghostSentFor = new Dictionary<int, int>();
    readonly Dictionary<int, HexCoordinates> ghostHeadedFor = new Dictionary<int, HexCoordinates>();

    public BattleBot(int playerId, int seed, BotDifficulty difficulty)
    {
        this.playerId = playerId;
        this.difficulty = difficulty;
        random = new System.Random(seed);

        // NORMAL keeps the field defaults. EASY adds noise, looks no further than the move itself,
        // never rethinks, weighs about 60% of candidates and deploys more slowly; HARD has little
        // noise, switches moves more readily and expects enemies to attack.
        switch (difficulty)
        {
            case BotDifficulty.EASY:
                scoreNoise = 10f;
                followUpTurns = 0;
                rethinks = false;
                movesConsidered = 0.6f;
                minimumDeployDelay = 1500f;
                maximumDeployDelay = 4000f;
                break;
            case BotDifficulty.HARD:
                scoreNoise = 0.3f;
                changeMoveMargin = 1f;
                expectsAttacks = true;
                break;
        }
    }

    public float Play(BattleSimulation sim, IBattleBotHands hands, float milliseconds)
    {
        return Play(sim, hands, milliseconds, thinkMillisecondsPerStep);
    }

    /// <summary>
    /// Returns the milliseconds spent thinking, which only the fighting phases report; deployment
    /// and other phases return 0.
    /// </summary>
    public float Play(BattleSimulation sim, IBattleBotHands hands, float milliseconds, float thinkingBudget)
    {
        clock += milliseconds;

        BattleSerializable bs = sim.battleData;

        // Nothing to do before units exist or when this player is not in the battle.
        if (bs.battleUnits == null || !bs.battlePlayers.ContainsKey(playerId)) { return 0f; }

        float used = 0f;

        switch (bs.levelPhase)
        {
            case BattleSerializable.LevelPhaseType.DEPLOYMENT:

                // Plans from an earlier fight are dropped, so each fight starts planning afresh.
                Forget();

                Deploy(sim, hands);

                break;
            case BattleSerializable.LevelPhaseType.PRECOUNTDOWN:
            case BattleSerializable.LevelPhaseType.COUNTDOWN:
            case BattleSerializable.LevelPhaseType.PRECHOOSEMOVE:
            case BattleSerializable.LevelPhaseType.CHOOSEMOVE:
            case BattleSerializable.LevelPhaseType.PREMOVE:
            case BattleSerializable.LevelPhaseType.POSTMOVE:
            case BattleSerializable.LevelPhaseType.AWAITSERVER:

                // Fight and everything it calls read the head of unitTurnOrder, so an empty order
                // is skipped.
                if (bs.unitTurnOrder.Count > 0)
                {
                    used = Fight(sim, hands, thinkingBudget);
                }

                break;
            default:

                Forget();

                break;
        }

        return used;
    }

    /// <summary>
    /// True when a plan is still being weighed for a unit acting on this turn or the next one, so
    /// the caller may want to give it more time.
    /// </summary>
    public bool Hurried(BattleSimulation sim)
    {
        return thinking != null && thinking.actingTurn <= sim.battleData.turnCounter + 1;
    }

    /// <summary>
    /// Keeps lastSeen, deployAt, roam and the walk cache, which stay valid across phases.
    /// </summary>
    void Forget()
    {
        decided.Clear();

        thinking = null;

        ghostSentFor.Clear();
        ghostHeadedFor.Clear();
    }

    /* The team of the units of this plan - every one of which is on the same one. */
    TeamUtility.TeamType MyTeam(BattleSerializable bs)
    {
        return bs.GetTeamFromUnit(MyUnits(bs)[0]);
    }

    /// <summary>
    /// Returns null when the rules have no fog of war, and callers take null to mean everything is
    /// visible. With fog, it also updates the memory of enemies: visible ones are recorded with the
    /// turn, dead ones are forgotten, one whose remembered tile is now visible but empty is
    /// forgotten, and one unseen for more than MEMORY_TURNS is forgotten.
    /// </summary>
    HashSet<HexCoordinates> Look(BattleSerializable bs)
    {
        if (bs.rules == null || !bs.rules.fogOfWar) { return null; }

        TeamUtility.TeamType team = MyTeam(bs);

        HashSet<HexCoordinates> sees = BattleVision.VisibleTiles(bs, team);

        foreach (int id in bs.unitTurnOrder)
        {
            BattleUnitSerializable unit = bs.battleUnits[id];

            if (bs.GetTeamFromUnit(unit) == team) { continue; }

            HexCoordinates at = Position(unit);

            if (unit.health <= 0f) { lastSeen.Remove(id); continue; }

            if (sees.Contains(at))
            {
                lastSeen[id] = at;
                lastSeenOnTurn[id] = bs.turnCounter;

                continue;
            }

            HexCoordinates last;

            // The enemy is not where it was last seen, and that tile is in view, so the memory is
            // stale.
            if (lastSeen.TryGetValue(id, out last) && sees.Contains(last)) { lastSeen.Remove(id); continue; }

            int on;

            if (lastSeenOnTurn.TryGetValue(id, out on) && bs.turnCounter - on > MEMORY_TURNS) { lastSeen.Remove(id); }
        }

        return sees;
    }

    /// <summary>
    /// Rewrites the battle it is given, so it is only used on planning copies. Secrets of other
    /// teams are removed first. With fog, each living enemy out of view is moved to where it was
    /// last seen if that tile is free, is left in place while it is still remembered, and otherwise
    /// has its health set to zero so planning ignores it. Enemy ability objects on tiles out of
    /// view are removed too.
    /// </summary>
    void Fog(BattleSerializable bs, HashSet<HexCoordinates> visible)
    {
        BattleVision.RemoveSecrets(bs, MyTeam(bs));

        if (visible == null) { return; }

        TeamUtility.TeamType team = MyTeam(bs);

        foreach (BattleUnitSerializable unit in bs.battleUnits.Values)
        {
            HexCoordinates at = Position(unit);

            if (unit.health <= 0f) { continue; }
            if (!bs.unitTurnOrder.Contains(unit.unitId)) { continue; }
            if (bs.GetTeamFromUnit(unit) == team) { continue; }
            if (visible.Contains(at)) { continue; }

            HexCoordinates last;

            if (lastSeen.TryGetValue(unit.unitId, out last) && !last.Equals(at) && !bs.playerPositions.ContainsKey(bs.map.GetLowestTile(last)))
            {
                unit.gridX = last.x;
                unit.gridZ = last.z;

                // Given the unit's old tile, this updates the position map to match the new grid
                // coordinates.
                bs.RefreshPositionMap(at, unit);

                continue;
            }

            if (lastSeen.ContainsKey(unit.unitId)) { continue; }

            unit.health = 0f;

            bs.RefreshPositionMap(at, unit);
        }

        // Keys are gathered first because removing map objects while enumerating battleObjects
        // would change the dictionary mid-loop.
        List<int> goneObjects = new List<int>();

        foreach (KeyValuePair<int, AbilityObjectSerializable> entry in bs.battleObjects)
        {
            AbilityObjectSerializable ao = entry.Value;

            if (ao.parent == null) { continue; }
            if (bs.GetTeamFromUnit(ao.parent) == team) { continue; }

            if (!visible.Contains(new HexCoordinates(ao.gridX, ao.gridZ))) { goneObjects.Add(entry.Key); }
        }

        foreach (int key in goneObjects) { bs.RemoveMapObject(key); }
    }

    List<BattleUnitSerializable> MyUnits(BattleSerializable bs)
    {
        return bs.battlePlayers[playerId].units;
    }

    /// <summary>
    /// At most one unit is deployed per call. The first time a unit is seen undeployed it only gets
    /// a due time; once due, its time is pushed a second on, so if the deploy does not take it is
    /// tried again a second later instead of on every call.
    /// </summary>
    void Deploy(BattleSimulation sim, IBattleBotHands hands)
    {
        BattleSerializable bs = sim.battleData;

        foreach (BattleUnitSerializable unit in MyUnits(bs))
        {
            // A dead or already placed unit needs no deploy time.
            if (unit.health <= 0f || bs.unitTurnOrder.Contains(unit.unitId))
            {
                deployAt.Remove(unit.unitId);

                continue;
            }

            float at;

            if (!deployAt.TryGetValue(unit.unitId, out at))
            {
                deployAt[unit.unitId] = clock + minimumDeployDelay + (float) random.NextDouble() * (maximumDeployDelay - minimumDeployDelay);

                continue;
            }

            if (clock < at) { continue; }

            deployAt[unit.unitId] = clock + 1000f;

            HexCoordinates goTo = PickDeployTile(bs, unit);

            if (goTo != null) { hands.Deploy(unit.unitId, goTo, FacingFrom(bs, goTo, bs.GetTeamFromUnit(unit))); }

            return;
        }
    }

    /// <summary>
    /// Picks the free tile under height 5 with the highest score, using random jitter below 1 to
    /// break ties. Example for a ranged unit: a tile 4 from the nearest ally loses |4-2|*2 = 4, and
    /// one 5 from the nearest seen enemy loses |5-7|*2 = 4. Returns null if no tile qualifies.
    /// </summary>
    HexCoordinates PickDeployTile(BattleSerializable bs, BattleUnitSerializable unit)
    {
        TeamUtility.TeamType team = bs.GetTeamFromUnit(unit);

        HashSet<HexCoordinates> sees = Look(bs);

        List<HexCoordinates> mine = new List<HexCoordinates>();
        List<HexCoordinates> enemies = new List<HexCoordinates>();

        foreach (int id in bs.unitTurnOrder)
        {
            BattleUnitSerializable u = bs.battleUnits[id];
            if (u.health <= 0f) { continue; }

            if (bs.GetTeamFromUnit(u) == team) { mine.Add(Position(u)); }
            else if (sees == null || sees.Contains(Position(u))) { enemies.Add(Position(u)); }
        }

        HexCoordinates centre = MapCentre(bs.map);

        int radius = 0;

        // Radius is the largest hex distance from the centre to any tile.
        foreach (HexCoordinates tile in bs.map.Tiles) { radius = System.Math.Max(radius, HexCoordinates.DistanceBetweenTwoCoordinates(tile, centre)); }

        HexCoordinates corner = null;

        // With nobody placed yet, a random outer tile becomes an anchor and tiles lose 2 per step
        // from it, so the first unit lands near the edge. Outer means at least two thirds of the
        // radius in integer division, so radius 7 gives 4.
        if (mine.Count == 0 && enemies.Count == 0)
        {
            List<HexCoordinates> outerTiles = new List<HexCoordinates>();

            foreach (HexCoordinates tile in bs.map.Tiles)
            {
                if (HexCoordinates.DistanceBetweenTwoCoordinates(tile, centre) >= radius * 2 / 3 && tile.Height < 5) { outerTiles.Add(tile); }
            }

            if (outerTiles.Count > 0) { corner = outerTiles[random.Next(outerTiles.Count)]; }
        }

        bool suitsRange = PreferredRange(unit) > 1;

        HexCoordinates best = null;
        float bestScore = float.MinValue;

        foreach (HexCoordinates tile in bs.map.Tiles)
        {
            if (tile.Height >= 5) { continue; }

            // Occupancy is keyed by the lowest tile of a column, so that is what is looked up.
            if (bs.playerPositions.ContainsKey(bs.map.GetLowestTile(tile))) { continue; }

            float score = (float) random.NextDouble();

            if (corner != null) { score -= HexCoordinates.DistanceBetweenTwoCoordinates(tile, corner) * 2; }

            if (mine.Count > 0)
            {
                int to = Nearest(tile, mine);

                score -= System.Math.Abs(to - (suitsRange ? 2 : 1)) * 2;
            }

            if (enemies.Count > 0)
            {
                int away = Nearest(tile, enemies);

                score -= System.Math.Abs(away - (suitsRange ? 7 : 6)) * 2;
            }

            else if (mine.Count > 0) { score += HexCoordinates.DistanceBetweenTwoCoordinates(tile, centre) * 0.5f; }

            // Ranged units prefer high ground at 0.5 per level.
            if (suitsRange) { score += tile.Height * 0.5f; }

            if (score > bestScore) { bestScore = score; best = tile; }
        }

        return best;
    }

    /* The middle of the battle's map, cached per map. */
    static BattleMap centredMap;

    static HexCoordinates mapCentre;

    static HexCoordinates MapCentre(BattleMap map)
    {
        if (ReferenceEquals(map, centredMap)) { return mapCentre; }

        mapCentre = FindMapCentre(map);
        centredMap = map;

        return mapCentre;
    }

    /// <summary>
    /// Rounded mean of the tile coordinates. Math.Round rounds halves to even, so a mean of 2.5
    /// gives 2. An empty map gives (0, 0).
    /// </summary>
    static HexCoordinates FindMapCentre(BattleMap map)
    {
        long x = 0;
        long z = 0;
        int n = 0;

        foreach (HexCoordinates tile in map.Tiles)
        {
            x += tile.x;
            z += tile.z;
            n++;
        }

        if (n == 0) { return new HexCoordinates(0, 0); }

        return new HexCoordinates((int) System.Math.Round((double) x / n), (int) System.Math.Round((double) z / n));
    }

    /// <summary>
    /// Gives a tile to head for when no enemy is known. Walk has towards false, so its keys are the
    /// tiles the unit can walk to. The first target is the reachable tile nearest the map centre. A
    /// new random reachable tile at least 5 away is chosen once the unit is within 2 of the target,
    /// after ROAM_TURNS, or when the target can no longer be walked to; if no tile is that far, the
    /// old target stays.
    /// </summary>
    HexCoordinates Roam(BattleSerializable bs, BattleUnitSerializable unit)
    {
        HexCoordinates at = Position(unit);

        Dictionary<HexCoordinates, int> walk = Walk(bs.map, at, unit, false);

        if (roamTo == null)
        {
            roamTo =  NearestOf(walk.Keys, MapCentre(bs.map)) ?? MapCentre(bs.map);
            roamSinceTurn = bs.turnCounter;
        }

        if (HexCoordinates.DistanceBetweenTwoCoordinates(at, roamTo) <= 2 || bs.turnCounter - roamSinceTurn > ROAM_TURNS || !walk.ContainsKey(roamTo))
        {
            roamSinceTurn = bs.turnCounter;

            List<HexCoordinates> far = new List<HexCoordinates>();

            foreach (HexCoordinates to in walk.Keys)
            {
                if (HexCoordinates.DistanceBetweenTwoCoordinates(at, to) >= 5) { far.Add(to); }
            }

            if (far.Count > 0) { roamTo = far[random.Next(far.Count)]; }
        }

        return roamTo;
    }

    /// <summary>
    /// Ties go to the first tile enumerated, and an empty set gives null.
    /// </summary>
    static HexCoordinates NearestOf(IEnumerable<HexCoordinates> tiles, HexCoordinates to)
    {
        HexCoordinates best = null;
        int bestDist = int.MaxValue;

        foreach (HexCoordinates tile in tiles)
        {
            int dist = HexCoordinates.DistanceBetweenTwoCoordinates(tile, to);

            if (dist < bestDist)
            {
                bestDist = dist;
                best = tile;
            }
        }

        return best;
    }

    /// <summary>
    /// Ghosts are steered before the budget check, so they move even when no time is given. The
    /// do-while tries at least one candidate per call, however small the budget, and stops at the
    /// first check past it. When the last candidate is done the plan is finished and cleared, and
    /// the rest of the budget is left unused.
    /// </summary>
    float Fight(BattleSimulation sim, IBattleBotHands hands, float budget)
    {
        BattleSerializable bs = sim.battleData;

        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            SendGhosts(bs, hands);

            if (budget <= 0f) { return (float) watch.Elapsed.TotalMilliseconds; }

            // Dropped plans are not finished, so nothing is sent for them.
            if (thinking != null && !StillWorthIt(bs, thinking)) { thinking = null; }

            if (thinking == null)
            {
                thinking = NextDecision(bs);

                if (thinking == null) { return (float) watch.Elapsed.TotalMilliseconds; }

                Begin(sim, thinking);
            }

            do
            {
                if (thinking.next >= thinking.candidates.Count) { Finish(bs, hands, thinking); thinking = null; break; }

                Try(sim, thinking, thinking.candidates[thinking.next]);

                thinking.next++;
            }
            while (watch.Elapsed.TotalMilliseconds < budget);
        }
        finally
        {
            // Runs on every return path, including the early ones.
            thinkingMilliseconds += watch.Elapsed.TotalMilliseconds;
        }

        return (float) watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Picks the unit that acts soonest and needs a plan. firstTurn only moves when a plan is made,
    /// so a unit that needs none does not block a later one. A plan is needed when there is none or
    /// its turn has passed, when its premove has vanished more than 500 ms after a move was sent,
    /// or for a single rethink while the unit's own turn is the current one in POSTMOVE.
    /// </summary>
    Decision NextDecision(BattleSerializable bs)
    {
        Decision first = null;
        int firstTurn = int.MaxValue;

        foreach (BattleUnitSerializable unit in MyUnits(bs))
        {
            if (unit.health <= 0f || !bs.unitTurnOrder.Contains(unit.unitId)) { decided.Remove(unit.unitId); continue; }

            // In POSTMOVE the head of the order has already acted this turn.
            if (bs.levelPhase == BattleSerializable.LevelPhaseType.POSTMOVE && ActiveUnitId(bs) == unit.unitId) { continue; }

            int turn = NextActingTurn(bs, unit.unitId);

            if (turn < 0 || turn >= firstTurn) { continue; }

            Decision was;
            decided.TryGetValue(unit.unitId, out was);

            bool fresh = was == null || bs.turnCounter > was.actingTurn;

            Decision plan = null;

            if (fresh)
            {
                plan = new Decision();
            }
            else if (unit.premove == null && was.best != null && clock - was.sentAt > 500f)
            {
                plan = new Decision();
            }
            else if (rethinks && !was.rethought && turn == bs.turnCounter && bs.levelPhase == BattleSerializable.LevelPhaseType.POSTMOVE)
            {
                plan = new Decision();

                plan.rethink = true;
                plan.queued = Move.CopyOf(unit.premove);
            }

            if (plan == null) { continue; }

            plan.unitId = unit.unitId;
            plan.actingTurn = turn;

            first = plan;
            firstTurn = turn;
        }

        return first;
    }

    /// <summary>
    /// A plan is abandoned when its unit is gone, dead or out of the turn order, when its acting
    /// turn has passed, or when the battle has moved three or more turns past its snapshot.
    /// </summary>
    bool StillWorthIt(BattleSerializable bs, Decision decision)
    {
        BattleUnitSerializable unit;

        if (!bs.battleUnits.TryGetValue(decision.unitId, out unit)) { return false; }
        if (unit.health <= 0f) { return false; }
        if (!bs.unitTurnOrder.Contains(decision.unitId)) { return false; }
        if (bs.turnCounter > decision.actingTurn) { return false; }
        if (bs.turnCounter - decision.snapshot.turnCounter >= 3) { return false; }

        return true;
    }

    static int ActiveUnitId(BattleSerializable bs)
    {
        return bs.unitTurnOrder[0];
    }

    /// <summary>
    /// Returns the turn number at which the unit next acts, or -1 if it is not in the order. With
    /// order [A, B, C] and counter 10: outside POSTMOVE A, B and C act at 10, 11 and 12; in
    /// POSTMOVE A has already moved, so B gets 10, C 11 and A 12.
    /// </summary>
    static int NextActingTurn(BattleSerializable bs, int unitId)
    {
        int index = bs.unitTurnOrder.IndexOf(unitId);

        if (index < 0) { return -1; }

        if (bs.levelPhase == BattleSerializable.LevelPhaseType.POSTMOVE)
        {
            return index == 0 ? bs.turnCounter + bs.unitTurnOrder.Count - 1 : bs.turnCounter + index - 1;
        }

        return bs.turnCounter + index;
    }

    /// <summary>
    /// Planning runs inside the scope from LuaHost.ContainFor for these rules, and the scope is
    /// disposed even if planning throws.
    /// </summary>
    void Begin(BattleSimulation sim, Decision decision)
    {
        using (LuaHost.Containment _ = LuaHost.ContainFor(sim.rules))
        {
            BeginOnACopy(sim, decision);
        }
    }

    void BeginOnACopy(BattleSimulation sim, Decision decision)
    {
        BattleSerializable bs = sim.battleData;

        // The snapshot is fixed for the whole plan; each candidate is played out on its own copy
        // of it, so candidates cannot affect each other.
        decision.snapshot = BattleCloner.Copy(bs);
        decision.snapshot.BindContext(sim.rules, sim.map, false, null);
        decision.snapshot.InitAbilitiesAndPassives();
        decision.snapshot.previewUniverse = true;

        // Look reads the live battle so that the memory of enemies uses true positions, and only
        // the snapshot is fogged.
        Fog(decision.snapshot, Look(bs));

        decision.roamTo = Roam(decision.snapshot, decision.snapshot.battleUnits[decision.unitId]);

        decision.candidates = Candidates(decision.snapshot, decision.snapshot.battleUnits[decision.unitId], decision.rethink);

        // The queued premove goes first so that Try records its score at next 0, and the margin in
        // Finish can then be checked against it.
        if (decision.rethink)
        {
            decision.candidates.RemoveAll(move => Move.Same(move, decision.queued));
            decision.candidates.Insert(0, decision.queued);
        }

        decisions++;
    }

    void Try(BattleSimulation sim, Decision decision, Move move)
    {
        candidatesTried++;

        float would = Evaluate(decision, move);

        if (decision.rethink && decision.next == 0) { decision.queuedScore = would; }

        // Only a strictly greater score replaces the best, so of equal scores the earlier
        // candidate is kept.
        if (would > decision.bestScore) { decision.bestScore = would; decision.best = move; }
    }

    /// <summary>
    /// Records the plan and sends its move. A rethink keeps the queued premove unless the new best
    /// beats its score by changeMoveMargin; for example, with a queued score of 10 and a margin of
    /// 2, a best of 11.5 keeps it and 12 replaces it. A plan with no best cancels any premove. A
    /// move equal to the current premove is not sent again.
    /// </summary>
    void Finish(BattleSerializable bs, IBattleBotHands hands, Decision decision)
    {
        decided[decision.unitId] = decision;
        decision.sentAt = clock;

        BattleUnitSerializable unit = bs.battleUnits[decision.unitId];

        if (decision.rethink)
        {
            decision.rethought = true;

            if (decision.best == null || decision.bestScore < decision.queuedScore + changeMoveMargin || Move.Same(decision.best, unit.premove))
            {
                // Best is set to what is actually queued, so later checks compare against the
                // premove in place.
                decision.best = Move.CopyOf(unit.premove);

                return;
            }
        }
        else
        {
            // A plan made on the unit's own acting turn already saw that turn, so it needs no
            // rethink.
            decision.rethought = decision.actingTurn == decision.snapshot.turnCounter;
        }

        if (decision.best == null)
        {
            if (unit.premove != null) { hands.CancelPremove(decision.unitId); }

            return;
        }

        if (!Move.Same(decision.best, unit.premove)) { hands.Premove(decision.unitId, decision.best.Copy()); }
    }

    /// <summary>
    /// With fog, ghosts of this player's units are sent one step at a time toward a chosen tile. A
    /// ghost is updated once per acting turn. At most one ghost is handled per call, because every
    /// path past the turn check returns.
    /// </summary>
    void SendGhosts(BattleSerializable bs, IBattleBotHands hands)
    {
        if (bs.rules == null || !bs.rules.fogOfWar) { return; }

        foreach (BattleUnitSerializable unit in MyUnits(bs))
        {
            if (!bs.IsGhost(unit))
            {
                ghostSentFor.Remove(unit.unitId);
                ghostHeadedFor.Remove(unit.unitId);

                continue;
            }

            int sent;

            if (ghostSentFor.TryGetValue(unit.unitId, out sent) && bs.turnCounter <= sent) { continue; }

            // Recorded before the destination is worked out, so a ghost with no path is not looked
            // at again until that turn passes.
            ghostSentFor[unit.unitId] = NextActingTurn(bs, unit.unitId);

            HexCoordinates to = GhostDestination(bs, unit, Look(bs));

            if (to != null) { ghostHeadedFor[unit.unitId] = to; }
            else { ghostHeadedFor.Remove(unit.unitId); }

            List<HexCoordinates> path = to == null ? new List<HexCoordinates>() : BattleSerializable.GhostPath(bs.map, Position(unit), to);

            if (path.Count == 0)
            {
                if (unit.premove != null) { hands.CancelPremove(unit.unitId); }

                return;
            }

            Move step = Move.GhostStep(Position(unit), path[0]);

            if (Move.Same(step, unit.premove)) { return; }

            hands.Premove(unit.unitId, step);

            return;
        }
    }

    /// <summary>
    /// Scores each known enemy by how badly the team lacks eyes on it. Example: an enemy in sight,
    /// 4 from the nearest ally, outside every ally's view and 6 from the ghost scores 10 - 2 + 8 -
    /// 3 = 13. If some living enemy is unknown, map tiles are also scored by how much unseen ground
    /// lies around them. Another ghost heading near a target costs 12. Only scores above zero
    /// count, so null means nowhere worth going.
    /// </summary>
    HexCoordinates GhostDestination(BattleSerializable bs, BattleUnitSerializable ghost, HashSet<HexCoordinates> visible)
    {
        TeamUtility.TeamType team = bs.GetTeamFromUnit(ghost);
        HexCoordinates from = Position(ghost);
        int sight = System.Math.Max(1, bs.rules.ghostVisionRadius);

        HashSet<HexCoordinates> views = new HashSet<HexCoordinates>();

        List<HexCoordinates> allies = new List<HexCoordinates>();
        List<HexCoordinates> ghosts = new List<HexCoordinates>();

        // Living team units supply positions and views; other ghosts supply where they are
        // heading, or where they are if no heading is known.
        foreach (BattleUnitSerializable other in bs.GetTeamUnits(team))
        {
            if (!bs.unitTurnOrder.Contains(other.unitId)) { continue; }

            if (other.health > 0f)
            {
                allies.Add(Position(other));

                BattleVision.AddUnitsView(bs, other, views);
            }
            else if (other.unitId != ghost.unitId)
            {
                HexCoordinates head;

                ghosts.Add(ghostHeadedFor.TryGetValue(other.unitId, out head) ? head : Position(other));
            }
        }

        HexCoordinates best = null;
        float bestScore = 0f;
        bool anyUnknown = false;

        foreach (int id in bs.unitTurnOrder)
        {
            BattleUnitSerializable unit = bs.battleUnits[id];

            if (unit.health <= 0f || bs.GetTeamFromUnit(unit) == team) { continue; }

            HexCoordinates at = Position(unit);

            bool inSight = visible.Contains(at);

            // An enemy out of sight is scored at its remembered tile; one with no memory marks the
            // map as worth searching.
            if (!inSight && !lastSeen.TryGetValue(id, out at)) { anyUnknown = true; continue; }

            float score = 10f;

            score -= (allies.Count > 0 ? Nearest(at, allies) : 0) * 0.5f;

            if (!views.Contains(at)) { score += 8f; }

            if (!inSight) { score += 2f; }

            score -= HexCoordinates.DistanceBetweenTwoCoordinates(from, at) * 0.5f;

            if (ghosts.Exists(other => HexCoordinates.DistanceBetweenTwoCoordinates(other, at) <= sight)) { score -= 12f; }

            if (score > bestScore) { bestScore = score; best = at; }
        }

        if (anyUnknown)
        {
            foreach (HexCoordinates tile in bs.map.Tiles)
            {
                float score = UnseenAround(bs.map, tile, sight, visible) * 0.5f
                            - HexCoordinates.DistanceBetweenTwoCoordinates(from, tile) * 0.5f;

                if (ghosts.Exists(other => HexCoordinates.DistanceBetweenTwoCoordinates(other, tile) <= sight * 2)) { score -= 12f; }

                if (score > bestScore) { bestScore = score; best = new HexCoordinates(tile.X, tile.Z); }
            }
        }

        return best;
    }

    /*
     How much of the corner of sight around a tile the look does not show.
    */
    static int UnseenAround(BattleMap map, HexCoordinates centre, int reach, HashSet<HexCoordinates> visible)
    {
        int unseen = 0;

        for (int dx = -reach; dx <= reach; dx++)
        {
            for (int dz = System.Math.Max(-reach, -dx - reach); dz <= System.Math.Min(reach, -dx + reach); dz++)
            {
                HexCoordinates at = new HexCoordinates(centre.X + dx, centre.Z + dz);

                if (!map.Contains(at) || visible.Contains(at)) { continue; }

                unseen++;
            }
        }

        return unseen;
    }

    /// <summary>
    /// Lists the unit's moves: going on with or releasing a channel, facing the nearest enemy, and
    /// each ready ability aimed at the tiles from Targets. Ability slot i becomes the i-th action
    /// below, and slot 0 counts as the basic attack. Duplicates are removed, the rest are shuffled,
    /// and only the first movesConsidered share (at least 3) is kept, so a random subset is
    /// weighed. With aimedOnly, self-casts and blind tile aims are left out.
    /// </summary>
    List<Move> Candidates(BattleSerializable bs, BattleUnitSerializable unit, bool aimedOnly)
    {
        List<Move> moves = new List<Move>();

        HexCoordinates from = Position(unit);
        TeamUtility.TeamType team = bs.GetTeamFromUnit(unit);

        List<HexCoordinates> enemies = new List<HexCoordinates>();
        List<HexCoordinates> allies = new List<HexCoordinates>();

        foreach (int id in bs.unitTurnOrder)
        {
            BattleUnitSerializable other = bs.battleUnits[id];

            if (other.health <= 0f || other.unitId == unit.unitId) { continue; }

            (bs.GetTeamFromUnit(other) == team ? allies : enemies).Add(Position(other));
        }

        Tuple<BattleUnitSerializable.UnitAction, AbilityInstance> channeled = unit.currentlyChanneledAbility();

        if (channeled != null)
        {
            // Null is played by Act as going on with the channel.
            moves.Add(null);
            moves.Add(new Move(BattleUnitSerializable.UnitAction.RELEASECHANNEL, channeled.Item2.channel.Item2.moveDirection.makeCopy()));
        }

        moves.Add(new Move(BattleUnitSerializable.UnitAction.FACE, new MoveDirection(FacingFrom(bs, from, team))));

        AbilityInstance[] abilities = unit.Abilities();

        BattleUnitSerializable.UnitAction[] actions = {
            BattleUnitSerializable.UnitAction.ABILITYONE, BattleUnitSerializable.UnitAction.ABILITYTWO,
            BattleUnitSerializable.UnitAction.ABILITYTHREE, BattleUnitSerializable.UnitAction.ABILITYFOUR,
            BattleUnitSerializable.UnitAction.ULTIMATE
        };

        for (int i = 0; i < abilities.Length; i++)
        {
            AbilityInstance ability = abilities[i];
            if (ability == null || ability.am == null || ability.remainingCooldown > 0) { continue; }
            if (channeled != null && channeled.Item2 == ability) { continue; }

            AddMoves(moves, bs, actions[i], from, team, Targets(bs, ability, i == 0, from, enemies, allies, aimedOnly));
        }

        List<Move> distinct = new List<Move>();

        // Quadratic in the number of moves, since each move is compared with every one kept so
        // far.
        foreach (Move move in moves) { if (!distinct.Exists(other => Move.Same(other, move))) { distinct.Add(move); } }

        /* in this random order rather than the one they came out in */
        for (int i = distinct.Count - 1; i > 0; i--)
        {
            int other = random.Next(i + 1);

            Move swap = distinct[i]; distinct[i] = distinct[other]; distinct[other] = swap;
        }

        // Example: 12 distinct moves with movesConsidered 0.6 keep ceil(7.2) = 8; with 4 moves, 3
        // are kept.
        int keep = System.Math.Max(3, (int) System.Math.Ceiling(distinct.Count * movesConsidered));
        if (keep < distinct.Count) { distinct.RemoveRange(keep, distinct.Count - keep); }

        return distinct;
    }

    /// <summary>
    /// Gives the tiles an ability could be aimed at; duplicates are removed later in Candidates.
    /// Negative damage is taken as helping allies and zero damage as utility. Melee abilities aim
    /// at recipients within 2, one step beyond reach. Ranged ones aim at recipients within
    /// MAX_AIM_DISTANCE. Damaging abilities without tilesPerTurn also aim past each nearby enemy,
    /// at the nearest and the farthest in-range tile next to it.
    /// </summary>
    static List<HexCoordinates> Targets(BattleSerializable bs, AbilityInstance ability, bool basicAttack, HexCoordinates from, List<HexCoordinates> enemies, List<HexCoordinates> allies, bool aimedOnly)
    {
        List<HexCoordinates> targets = new List<HexCoordinates>();

        // An ultimate that is not self-cast aims at the caster's own tile or any unit in range,
        // but FOCUS only at allies.
        if (ability is UltimateInstance && !ability.IsSelfCast())
        {
            targets.Add(from);

            List<HexCoordinates> reachable = ability.id == AbilityUtility.AbilityEnum.FOCUS ? new List<HexCoordinates>() : new List<HexCoordinates>(enemies);
            reachable.AddRange(allies);

            foreach (HexCoordinates at in reachable)
            {
                if (HexCoordinates.DistanceBetweenTwoCoordinates(from, at) <= System.Math.Min(ability.maxRange, MAX_AIM_DISTANCE)) { targets.Add(at); }
            }

            return targets;
        }

        if (ability.IsSelfCast()) { if (!aimedOnly) { targets.Add(from); } return targets; }

        int maxRange = System.Math.Min(ability.maxRange, MAX_AIM_DISTANCE);
        bool affectsAllies = ability.damage < 0f;
        bool dealsNoDamage = ability.damage == 0f;

        List<HexCoordinates> recipients = affectsAllies ? allies : enemies;

        if (basicAttack && !aimedOnly)
        {
            for (int side = 0; side < 6; side++) { AddTile(targets, bs, HexCoordinates.GetNeighborCoords(from, SIDES[side])); }
        }

        if (maxRange <= 1)
        {
            foreach (HexCoordinates at in recipients)
            {
                if (HexCoordinates.DistanceBetweenTwoCoordinates(from, at) <= 2) { targets.Add(at); }
            }

            if (dealsNoDamage && !aimedOnly)
            {
                for (int side = 0; side < 6; side++) { AddTile(targets, bs, HexCoordinates.GetNeighborCoords(from, SIDES[side])); }
            }

            return targets;
        }

        foreach (HexCoordinates at in recipients)
        {
            if (HexCoordinates.DistanceBetweenTwoCoordinates(from, at) <= MAX_AIM_DISTANCE) { targets.Add(at); }
        }

        if (ability.tilesPerTurn > 0) { return targets; }

        if (!affectsAllies)
        {
            foreach (HexCoordinates at in enemies)
            {
                // Only enemies within one step beyond the ability's range can have a neighbour in
                // range.
                if (HexCoordinates.DistanceBetweenTwoCoordinates(from, at) > maxRange + 1) { continue; }

                List<HexCoordinates> ends = new List<HexCoordinates>();

                for (int side = 0; side < 6; side++)
                {
                    HexCoordinates beyond = bs.map.GetHighestTile(HexCoordinates.GetNeighborCoords(at, SIDES[side]));

                    int reach = beyond == null ? -1 : HexCoordinates.DistanceBetweenTwoCoordinates(from, beyond);

                    // A neighbour off the map gives -1, which is below any minRange of zero or
                    // more, so it is skipped.
                    if (reach < ability.minRange || reach > maxRange) { continue; }

                    ends.Add(beyond);
                }

                ends.Sort((a, b) => HexCoordinates.DistanceBetweenTwoCoordinates(from, a).CompareTo(HexCoordinates.DistanceBetweenTwoCoordinates(from, b)));

                if (ends.Count == 0) { continue; }

                targets.Add(ends[0]);

                // If only one end fits, it is added twice; the duplicate is removed in Candidates.
                targets.Add(ends[ends.Count - 1]);
            }
        }

        // Utility abilities also get blind aims in all six directions, at their shortest usable
        // distance and at no more than 3.
        if (dealsNoDamage && !aimedOnly)
        {
            for (int side = 0; side < 6; side++)
            {
                AddTile(targets, bs, HexCoordinates.GetNeighborCoords(from, SIDES[side], System.Math.Max(1, System.Math.Min(ability.minRange, maxRange))));
                AddTile(targets, bs, HexCoordinates.GetNeighborCoords(from, SIDES[side], System.Math.Min(maxRange, 3)));
            }
        }

        return targets;
    }

    static void AddTile(List<HexCoordinates> targets, BattleSerializable bs, HexCoordinates coordinates)
    {
        // The highest tile of the column is used, so targets sit on top of terrain; coordinates
        // off the map add nothing.
        HexCoordinates highest = bs.map.GetHighestTile(coordinates);

        if (highest != null) { targets.Add(highest); }
    }

    static void AddMoves(List<Move> moves, BattleSerializable bs, BattleUnitSerializable.UnitAction action, HexCoordinates from, TeamUtility.TeamType team, List<HexCoordinates> targets)
    {
        foreach (HexCoordinates at in targets)
        {
            MoveDirection direction = HexCoordinates.MoveDirectionBetweenTwoCoordinates(from, at);

            // Each move ends facing the nearest enemy as seen from its target tile.
            direction.endTileFacing = FacingFrom(bs, at, team);

            moves.Add(new Move(action, direction));
        }
    }

    /// <summary>
    /// Playouts run Lua-driven rules inside the same kind of containment scope as Begin.
    /// </summary>
    float Evaluate(Decision decision, Move move)
    {
        using (LuaHost.Containment _ = LuaHost.ContainFor(decision.snapshot.rules))
        {
            return EvaluateOnACopy(decision, move);
        }
    }

    float EvaluateOnACopy(Decision decision, Move move)
    {
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

        BattleSerializable world = decision.snapshot;

        int unitId = decision.unitId;

        // Each candidate gets its own copy of the snapshot, so the snapshot stays unchanged for
        // the next one.
        BattleSerializable after = BattleCloner.Copy(world);
        after.previewUniverse = true;
        after.InitAbilitiesAndPassives();

        double copied = watch.Elapsed.TotalMilliseconds;

        copyMilliseconds += copied;

        TeamUtility.TeamType team = world.GetTeamFromUnit(world.battleUnits[unitId]);

        try
        {
            PlayOut(after, unitId, move, team);

            playoutMilliseconds += watch.Elapsed.TotalMilliseconds - copied;
        }
        catch (Exception e)
        {
            playoutErrors++;

            string message = "bot " + playerId + ": playing out " + move + " for unit " + unitId + " threw " + e;

            if (playoutErrorMessages.Count < 20) { playoutErrorMessages.Add(message); }

            if (log != null) { log(message); }

            // A throwing move ranks below any ordinary score but above the float.MinValue that
            // Decision starts from.
            return float.MinValue / 2f;
        }

        return Score(world, after, unitId, team, decision.roamTo) + (float) random.NextDouble() * scoreNoise;
    }

    /// <summary>
    /// Plays turns on the copy in turn order. The planned unit makes the candidate move on its
    /// first turn and skips or channels afterwards. Allies use their queued premoves, and enemies
    /// attack or idle according to expectsAttacks. The loop stops right after the planned unit's
    /// turn once it has had followUpTurns + 1 turns, or after MAX_PLAYOUT_TURNS turns.
    /// </summary>
    void PlayOut(BattleSerializable bs, int unitId, Move move, TeamUtility.TeamType team)
    {
        // In POSTMOVE the active unit has already acted, so its turn is closed before play starts.
        if (bs.levelPhase == BattleSerializable.LevelPhaseType.POSTMOVE) { EndTurn(bs); }

        int steps = 0;

        for (int i = 0; i < MAX_PLAYOUT_TURNS; i++)
        {
            int doing = bs.unitTurnOrder[0];

            BattleUnitSerializable actor = bs.battleUnits[doing];

            if (actor.health > 0f)
            {
                actor.OnTurnBegin(bs);

                if (!actor.isStunned)
                {
                    Move choice;

                    if (doing == unitId)
                    {
                        choice = steps == 0 ? Move.CopyOf(move) : null;
                    }
                    else if (bs.GetTeamFromUnit(actor) == team)
                    {
                        choice = Move.CopyOf(actor.premove);
                    }
                    else
                    {
                        choice = expectsAttacks && actor.currentlyChanneledAbility() == null ? AttackTheNearestFoe(bs, actor) : null;
                    }

                    Act(bs, actor, choice);
                }
            }

            // Counted even when the unit is dead or stunned, so a stunned unit's candidate can go
            // unplayed and still be scored.
            if (doing == unitId) { steps++; }

            EndTurn(bs);

            if (doing == unitId && steps > followUpTurns) { break; }
        }
    }

    /// <summary>
    /// Picks the living foe with the fewest walking steps, skipping one on the same tile, and aims
    /// the first ability at it if adjacent, or else at the next tile along the walk toward it (or
    /// at the foe itself if no step is found). Returns null with no foe or with the first ability
    /// missing or cooling down.
    /// </summary>
    Move AttackTheNearestFoe(BattleSerializable bs, BattleUnitSerializable unit)
    {
        TeamUtility.TeamType team = bs.GetTeamFromUnit(unit);

        HexCoordinates from = Position(unit);

        HexCoordinates best = null;
        int bestReach = int.MaxValue;

        foreach (int id in bs.unitTurnOrder)
        {
            BattleUnitSerializable other = bs.battleUnits[id];

            if (other.health <= 0f || bs.GetTeamFromUnit(other) == team) { continue; }

            int reach = Steps(bs.map, from, Position(other), unit);

            if (reach <= 0 || reach >= bestReach) { continue; }

            bestReach = reach;
            best = Position(other);
        }

        if (best == null) { return null; }

        if (unit.abilityOne == null || unit.abilityOne.remainingCooldown > 0) { return null; }

        if (bestReach <= 1) { return new Move(BattleUnitSerializable.UnitAction.ABILITYONE, HexCoordinates.MoveDirectionBetweenTwoCoordinates(from, best)); }

        HexCoordinates approach = NextStep(bs.map, from, best, unit) ?? best;

        return new Move(BattleUnitSerializable.UnitAction.ABILITYONE, HexCoordinates.MoveDirectionBetweenTwoCoordinates(from, approach));
    }

    /// <summary>
    /// A null move goes on with a channel in its direction, or else skips facing the current way.
    /// Choosing another action while channeling clears the channel, and RELEASECHANNEL marks it as
    /// released for this cast. Premoves are cleared afterwards, as a played turn uses them up.
    /// </summary>
    static void Act(BattleSerializable bs, BattleUnitSerializable unit, Move move)
    {
        Tuple<BattleUnitSerializable.UnitAction, AbilityInstance> channeled = unit.currentlyChanneledAbility();

        if (move == null)
        {
            if (channeled != null)
            {
                move = new Move(channeled.Item1, channeled.Item2.channel.Item2.moveDirection);
            }
            else
            {
                move = new Move(BattleUnitSerializable.UnitAction.SKIP, new MoveDirection(unit.hexDirection));
            }
        }
        else
        {
            if (channeled != null && channeled.Item1 != move.action && move.action != BattleUnitSerializable.UnitAction.RELEASECHANNEL) { channeled.Item2.clearState(); }
            if (move.action == BattleUnitSerializable.UnitAction.RELEASECHANNEL && channeled != null) { channeled.Item2.releasingChannelThisCast = true; }
        }

        unit.lastAction = move;

        bs.ExecuteAction(move, unit.unitId);

        unit.premove = unit.confirmedPremove = null;
    }

    /// <summary>
    /// Rotates the head of the turn order to the back after running its end-of-turn effects.
    /// </summary>
    static void EndTurn(BattleSerializable bs)
    {
        int id = bs.unitTurnOrder[0];

        bs.battleUnits[id].OnTurnEnd(bs);

        bs.unitTurnOrder.RemoveAt(0);
        bs.unitTurnOrder.Add(id);
    }

    /// <summary>
    /// Compares the snapshot with the played-out copy. Health lost is clamped at zero remaining, so
    /// overkill does not count, and healing counts as negative loss. Example: an enemy going from
    /// 30 to -5 adds 30 + 40 = 70, and an ally going from 20 to 12 subtracts 8 * 1.3 = 10.4. If the
    /// planned unit survives, its position adds terms; with no enemy left or known, it loses one
    /// point per walking step to the roam target.
    /// </summary>
    float Score(BattleSerializable before, BattleSerializable after, int unitId, TeamUtility.TeamType team, HexCoordinates roam)
    {
        float score = 0f;

        foreach (KeyValuePair<int, BattleUnitSerializable> entry in before.battleUnits)
        {
            BattleUnitSerializable unit = entry.Value;

            // Units already dead before, including enemies that fog zeroed, are ignored.
            if (unit.health <= 0f) { continue; }

            BattleUnitSerializable now = after.battleUnits[entry.Key];

            float lost = unit.health - System.Math.Max(0f, now.health);

            bool killed = now.health <= 0f;

            if (before.GetTeamFromUnit(unit) == team) { score -= lost * ALLY_DAMAGE_WEIGHT + (killed ? ALLY_DEATH_PENALTY : 0f); }
            else { score += lost + (killed ? KILL_BONUS : 0f); }
        }

        BattleUnitSerializable me = after.battleUnits[unitId];

        if (me.health <= 0f) { return score; }

        HexCoordinates at = Position(me);

        BattleUnitSerializable focus = null;
        int focusSteps = int.MaxValue;
        int adjacent = 0;

        foreach (int id in after.unitTurnOrder)
        {
            BattleUnitSerializable other = after.battleUnits[id];

            if (other.health <= 0f || after.GetTeamFromUnit(other) == team) { continue; }

            int reach = Steps(after.map, at, Position(other), me);

            if (reach < focusSteps) { focusSteps = reach; focus = other; }
            if (reach <= 1) { adjacent++; }
        }

        if (focus == null)
        {
            return score - Steps(after.map, at, roam, me);
        }

        int want = PreferredRange(me);

        // Example: an archer wanting range 3 that ends 1 step from its nearest enemy loses |1-3| *
        // 1.5 = 3, plus 4 for that adjacent enemy.
        score -= System.Math.Abs(focusSteps - want) * 1.5f;

        /* surrounded costs, except where the whole point of being there would be to be surrounded */
        if (want > 1) { score -= adjacent * 4; } else if (adjacent > 1) { score -= (adjacent - 1) * 2; }

        if (after.isFlanking(Position(focus), me)) { score -= 2f; }

        // Each level of height under the unit adds 0.2.
        HexCoordinates headAt = after.map.GetHighestTile(at);

        if (headAt != null) { score += headAt.Height * 0.2f; }

        return score;
    }

    /// <summary>
    /// Walks outward from the destination with reversed climbs, so one cached search serves every
    /// starting tile heading to the same place. Without a walk, the straight-line estimate plus
    /// UNWALKABLE_STEPS is used.
    /// </summary>
    int Steps(BattleMap map, HexCoordinates from, HexCoordinates to, BattleUnitSerializable walker)
    {
        int arriving;

        if (Walk(map, to, walker, true).TryGetValue(from, out arriving)) { return arriving; }

        return Reach(map, from, to) + UNWALKABLE_STEPS;
    }

    /// <summary>
    /// Returns the neighbour of from that is one step closer along the walk to to, taking the first
    /// in SIDES order. Returns null when to cannot be reached or from is already there.
    /// </summary>
    HexCoordinates NextStep(BattleMap map, HexCoordinates from, HexCoordinates to, BattleUnitSerializable walker)
    {
        Dictionary<HexCoordinates, int> walk = Walk(map, to, walker, true);

        int step;

        if (!walk.TryGetValue(from, out step) || step == 0) { return null; }

        foreach (DirectionUtility.sideHexagonDirections way in SIDES)
        {
            HexCoordinates around = map.GetHighestTile(HexCoordinates.GetNeighborCoords(from, way));

            int cost;

            if (around != null && walk.TryGetValue(around, out cost) && cost == step - 1) { return around; }
        }

        return null;
    }

    /// <summary>
    /// Jump and fall come from the unit's basic ability, or 1 and 99 without one. The key leaves
    /// out the unit, so units with equal jump and fall share entries.
    /// </summary>
    Dictionary<HexCoordinates, int> Walk(BattleMap map, HexCoordinates start, BattleUnitSerializable walker, bool towards)
    {
        AbilityMeta basic = walker.abilityOne == null ? null : walker.abilityOne.am;

        int jump = basic == null ? 1 : basic.jump;
        int fall = basic == null ? 99 : basic.fall;

        if (!ReferenceEquals(map, walkedMap) || walks.Count > MAX_WALKS)
        {
            walks.Clear();

            walkedMap = map;
        }

        string key = start.X.ToString() + "," + start.Z.ToString() + "," + jump.ToString() + "," + fall.ToString() + "," + towards.ToString();

        Dictionary<HexCoordinates, int> result;

        if (!walks.TryGetValue(key, out result))
        {
            result = WalkingSteps(map, start, jump, fall, towards);

            walks[key] = result;
        }

        return result;
    }

    /// <summary>
    /// Breadth-first search over the top tiles of columns, recording each tile's step count from
    /// start. A step may climb at most jump and drop at most fall. With towards, climbs are
    /// measured in reverse, giving steps into start rather than out of it. Example with jump 1 and
    /// fall 2: a move from height 3 to 5 is blocked, while 3 to 1 is allowed. A start off the map
    /// gives an empty result.
    /// </summary>
    public static Dictionary<HexCoordinates, int> WalkingSteps(BattleMap map, HexCoordinates start, int jump, int fall, bool towards)
    {
        Dictionary<HexCoordinates, int> steps = new Dictionary<HexCoordinates, int>();

        HexCoordinates floor = map.GetHighestTile(start);

        if (floor == null) { return steps; }

        Queue<HexCoordinates> frontier = new Queue<HexCoordinates>();

        steps[floor] = 0;
        frontier.Enqueue(floor);

        while (frontier.Count > 0)
        {
            HexCoordinates at = frontier.Dequeue();

            foreach (DirectionUtility.sideHexagonDirections way in SIDES)
            {
                HexCoordinates around = map.GetHighestTile(HexCoordinates.GetNeighborCoords(at, way));

                if (around == null || steps.ContainsKey(around)) { continue; }

                int climb = towards ? at.Height - around.Height : around.Height - at.Height;

                if (climb > jump || -climb > fall) { continue; }

                steps[around] = steps[at] + 1;

                frontier.Enqueue(around);
            }
        }

        return steps;
    }

    /* How long away a tile is without walking it. */
    static int Reach(BattleMap map, HexCoordinates from, HexCoordinates to)
    {
        // Hex distance plus 2 per level of height difference beyond the first; for example,
        // distance 3 between heights 1 and 4 gives 3 + 2 * 2 = 7.
        int reach = HexCoordinates.DistanceBetweenTwoCoordinates(from, to);

        HexCoordinates a = map.GetHighestTile(from);
        HexCoordinates b = map.GetHighestTile(to);

        if (a != null && b != null) { reach += System.Math.Max(0, System.Math.Abs(a.Height - b.Height) - 1) * 2; }

        return reach;
    }

    /* How close a unit wants to be to an enemy. */
    static int PreferredRange(BattleUnitSerializable unit)
    {
        switch (unit.job)
        {
            case JobUtility.JobEnum.SKIRMISHER: return 2;
            case JobUtility.JobEnum.ARCHER:
            case JobUtility.JobEnum.MAGE:
            case JobUtility.JobEnum.PRIEST: return 3;
            default: return 1;
        }
    }

    /* Facing the nearest unit of the other team, or the middle of the battle's map before it has found whether there is one. */
    static DirectionUtility.sideHexagonDirections FacingFrom(BattleSerializable bs, HexCoordinates from, TeamUtility.TeamType team)
    {
        HexCoordinates nearest = null;
        int nearestDistance = int.MaxValue;

        foreach (int id in bs.unitTurnOrder)
        {
            BattleUnitSerializable other = bs.battleUnits[id];

            if (other.health <= 0f || bs.GetTeamFromUnit(other) == team) { continue; }

            HexCoordinates at = Position(other);

            int distance = HexCoordinates.DistanceBetweenTwoCoordinates(from, at);

            // An enemy on the same tile is passed over, since there is no direction to it.
            if (distance > 0 && distance < nearestDistance) { nearestDistance = distance; nearest = at; }
        }

        if (nearest == null)
        {
            nearest = MapCentre(bs.map);

            // Standing on the centre itself leaves no direction, so east is used.
            if (nearest.Equals(from)) { return DirectionUtility.sideHexagonDirections.east; }
        }

        return DirectionUtility.getSideDirectionFromCoordinates(from, nearest);
    }

    /* The reach of the unit stood closest to this tile. */
    static int Nearest(HexCoordinates from, List<HexCoordinates> others)
    {
        // Returns int.MaxValue for an empty list, so callers check the count first.
        int nearest = int.MaxValue;

        foreach (HexCoordinates at in others) { nearest = System.Math.Min(nearest, HexCoordinates.DistanceBetweenTwoCoordinates(from, at)); }

        return nearest;
    }

    static HexCoordinates Position(BattleUnitSerializable unit)
    {
        return new HexCoordinates(unit.gridX, unit.gridZ);
    }

    /// <summary>
    /// The six neighbour directions, listed clockwise from northeast. NextStep prefers them in this
    /// order.
    /// </summary>
    static readonly DirectionUtility.sideHexagonDirections[] SIDES = {
        DirectionUtility.sideHexagonDirections.northeast, DirectionUtility.sideHexagonDirections.east,
        DirectionUtility.sideHexagonDirections.southeast, DirectionUtility.sideHexagonDirections.southwest,
        DirectionUtility.sideHexagonDirections.west, DirectionUtility.sideHexagonDirections.northwest
    };

    /*
     A move for one unit, worked out over as many steps as the battle has room for: candidates in the order they are
     weighed, the best one found so far with what it scored, and where they have got to.
    */
    class Decision
    {
        public int unitId;
        /* The turn the unit acts at: the planning which saved the move has nothing of it left once that turn comes round. */
        public int actingTurn;
        /// <summary>
        /// Marks a second look at a unit that already has a queued premove, which is held in queued
        /// for comparison.
        /// </summary>
        public bool rethink;
        /// <summary>
        /// Once set, NextDecision will not start a rethink for this plan.
        /// </summary>
        public bool rethought;
        public Move queued;
        /// <summary>
        /// Fogged copy of the battle at the start of planning, from which every candidate's playout
        /// is copied.
        /// </summary>
        public BattleSerializable snapshot;
        public HexCoordinates roamTo;
        public List<Move> candidates;
        /// <summary>
        /// Index of the next candidate to try; when it reaches the count, the plan is finished.
        /// </summary>
        public int next;
        public float queuedScore = float.MinValue;
        public Move best;
        public float bestScore = float.MinValue;
        /// <summary>
        /// Clock time of Finish, used to notice a sent premove that has since vanished.
        /// </summary>
        public float sentAt;
    }
}
