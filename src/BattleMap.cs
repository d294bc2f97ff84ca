/*
 * Builds and holds the tile set for a battle, one tile per hex column. FromCellData passes each
 * cell's coordinates through SetTile, which drops out-of-range cells and keys the rest by
 * position. HexCoordinates equality ignores height, so a later cell at the same x and z replaces
 * an earlier one. A lookup at any height finds the stored tile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BattleMap {
    private readonly Dictionary<HexCoordinates, HexCoordinates> tiles = new Dictionary<HexCoordinates, HexCoordinates>();

    public string mapName; 

    public static BattleMap FromCellData(HexCellDataList cellData) {
        BattleMap battleMap = new BattleMap();
        battleMap.mapName = cellData.mapName;
        foreach (HexCellData hexCellData in cellData.hexCellDataList) {
            battleMap.SetTile(hexCellData.coordinates);
        }
        return battleMap;
    }

    public void SetTile(HexCoordinates coord) {
        if (Math.Abs(coord.x) > SettingsConstants.MAX_MAP_SIZE * 2 || Math.Abs(coord.z) > SettingsConstants.MAX_MAP_SIZE * 2 || coord.Height > SettingsConstants.MAX_MAP_HEIGHT) {
            return;   
        }
        if (coord.Height < 0) {
            tiles.Remove(coord);
            return;
        }
        // The coordinate itself is stored as the value so its height survives; the key only
        // decides which column it fills.
        tiles[coord] = coord;
    }

    public int Count {
        get { return tiles.Count; }
    }
    public IEnumerable<HexCoordinates> Tiles {
        get { return tiles.Values; }
    }

    public bool Contains(HexCoordinates coord) {
        return coord != null && tiles.ContainsKey(coord);
    }

    public HexCoordinates GetHighestTile(HexCoordinates coord) {
        HexCoordinates found;
        if (coord != null && tiles.TryGetValue(coord, out found)) return found;
        return null;
    }

    public HexCoordinates GetLowestTile(HexCoordinates coord) {
        return new HexCoordinates(coord.X, coord.Z, 0);
    }

}
