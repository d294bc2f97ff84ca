/*
 * Works out which hex tiles a team can see by merging every unit's view into one shared set, and
 * hides map objects that belong to other teams. VisibleTiles hands that set to AddUnitsView once
 * per unit. Each unit's view is a circle of tiles that is then filtered by a line-of-sight check.
 * RemoveSecrets uses HiddenFrom to drop, from the battle state, the objects a team must not know
 * about.
 */
using System.Collections.Generic;
using TeamUtility;

/* Logic for calculating what a player unit can see. */
public static class BattleVision
{
    public static HashSet<HexCoordinates> VisibleTiles(BattleSerializable bs, TeamType team)
    {
        // Because this is a HashSet, tiles seen by several units are stored once.
        var visible = new HashSet<HexCoordinates>();
        {
            List<BattleUnitSerializable> units = bs.GetTeamUnits(team);
            foreach (BattleUnitSerializable bus in units)
            {
                AddUnitsView(bs, bus, visible);
            }
        }
        return visible;
    }

    public static void AddUnitsView(BattleSerializable bs, BattleUnitSerializable bus, HashSet<HexCoordinates> visible)
    {
        // Units missing from the turn order add no tiles at all.
        if (bs.unitTurnOrder.Contains(bus.entityId) == false)
        {
            return;
        }

        {
            HexCoordinates start = new HexCoordinates(bus.gridX, bus.gridZ);
            { // Tiles ahead of the unit.
                {
                    // By default the circle is centred on the unit itself and uses the rules'
                    // ghost radius. A unit with health above zero instead centres its circle
                    // visionCircleOffset tiles along its facing and uses its own radius.
                    HexCoordinates endPoint = start;
                    int visionRadius = bs.rules.ghostVisionRadius;
                    if (bus.health > 0)
                    {
                        endPoint = HexCoordinates.GetNeighborCoords(start, bus.hexDirection, bus.visionCircleOffset);
                        visionRadius = bus.visionCircleRadius;
                    }

                    {
                        HexCoordinates highestTile = bs.map.GetHighestTile(start); //FIND START TILE
                        // A negative radius or a start tile with no highest tile ends the call
                        // without adding anything.
                        if (highestTile == null || visionRadius < 0)
                            return; //UNIT IS OUT OF BOUNDS!
                        {
                            List<HexCoordinates> coordsList =
                                AbilityUtility.GetAoeCoords(bs, endPoint, 360, visionRadius, bus.hexDirection, 1, 99, false);
                            // The centre is appended so it also goes through the sight test; any
                            // duplicate is absorbed by the set.
                            coordsList.Add(endPoint);
                            foreach (HexCoordinates coords in coordsList)
                            {
                                if (bs.map.Contains(coords))
                                {
                                    // The direction is measured from the circle centre, but sight
                                    // is traced from the unit's own highest tile.
                                    DirectionUtility.sideHexagonDirections dir
                                        = DirectionUtility.GetDirectionBetweenTwoVectors(
                                            HexCoordinates.ToWorldPosition(endPoint), HexCoordinates.ToWorldPosition(coords));

                                    //Calculate visibility between tiles by testing if a linear path exists between the start tile and the target tile
                                    if (bs.CanSeeLine(highestTile, bs.map.GetHighestTile(coords), dir, 1, 99))
                                    {
                                        visible.Add(coords);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // A team sees only its own ghosts.
    public static bool SeesGhost(BattleSerializable bs, TeamType team, BattleUnitSerializable ghost)
    {
        return bs.GetTeamFromUnit(ghost) == team;
    }

    public static bool HiddenFrom(BattleSerializable bs, TeamType team, AbilityObjectSerializable mapObject)
    {
        // An object is hidden only if it is secret and has a parent unit on another team. A secret
        // object with no parent stays visible.
        if (mapObject.SecretFromOtherTeams())
        {
            if (mapObject.parent != null)
            {
                return (bs.GetTeamFromUnit(mapObject.parent) != team);
            }
        }
        return false;
    }

    // Remove hidden map objects from this player.
    public static void RemoveSecrets(BattleSerializable bs, TeamType team)
    {
        // Keys are gathered first so bs.battleObjects is not changed while it is being enumerated.
        var removeList = new List<int>();
        foreach (var kvp in bs.battleObjects)
        {
            if (HiddenFrom(bs, team, kvp.Value))
            {
                removeList.Add(kvp.Key);
            }
        }
        foreach (var entityId in removeList)
        {
            bs.RemoveMapObject(entityId);
        }
    }
}
