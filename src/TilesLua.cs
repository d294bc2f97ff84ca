/*
 * Lets a script read and edit a map from tile-indicator kind to a list of hexes, with each kind
 * passed as its enum's integer. The wrapper keeps a reference to the dictionary it is given, so a
 * script's edits change the battle's own map. Of wraps a non-null map, new starts an empty one,
 * and FromHook takes a map back out of a value a hook returned. Every write goes through Open,
 * which creates a missing kind's list.
 */
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>
/// The battle's marked tiles as a script sees them: kinds are the tile-indicator kinds' numbers,
/// each with its list of hexes.
/// </summary>
[MoonSharpUserData]
public class TilesLua
{
    [MoonSharpHidden] public readonly SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> tiles;

    [MoonSharpHidden]
    public TilesLua(SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> tiles)
    {
        // A null map becomes an empty one, so no method has to check tiles for null.
        this.tiles = tiles ?? new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>();
    }

    [MoonSharpHidden]
    public static TilesLua Of(SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> tiles)
    {
        return tiles == null ? null : new TilesLua(tiles);
    }

    [MoonSharpHidden]
    public static SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> FromHook(DynValue value)
    {
        // Anything other than a TilesLua (nil, a number, another userdata) gives null rather than
        // an error.
        TilesLua t = LuaApi.Unwrap<TilesLua>(value);
        return t == null ? null : t.tiles;
    }

    // An empty set, for a script to fill by hand:
    //   local t = Tiles.new(); t.add(kind, hex(1,2)); return t
    public static TilesLua @new() { return new TilesLua(null); }

    /// <summary>
    /// The cast is unchecked, so a number the enum does not define still works as a key.
    /// </summary>
    private static TileIndicatorUtility.tileIndicatorType Kind(int kind) { return (TileIndicatorUtility.tileIndicatorType)kind; }

    /// <summary>
    /// After this call the kind exists even if nothing is added to it, so has(kind) turns true;
    /// open(kind) relies on that.
    /// </summary>
    private List<HexCoordinates> Open(int kind)
    {
        List<HexCoordinates> hexes;
        if (!tiles.TryGetValue(Kind(kind), out hexes))
        {
            hexes = new List<HexCoordinates>();
            tiles.Add(Kind(kind), hexes);
        }
        return hexes;
    }

    public bool has(int kind) { return tiles.ContainsKey(Kind(kind)); }

    public List<HexCoordinates> get(int kind)
    {
        List<HexCoordinates> hexes;
        // Hands back a copy, so a script changing the returned list leaves the stored list
        // unchanged.
        return tiles.TryGetValue(Kind(kind), out hexes) ? new List<HexCoordinates>(hexes) : new List<HexCoordinates>();
    }

    public int count(int kind)
    {
        List<HexCoordinates> hexes;
        return tiles.TryGetValue(Kind(kind), out hexes) ? hexes.Count : 0;
    }

    public HexCoordinates first(int kind)
    {
        List<HexCoordinates> hexes;
        return tiles.TryGetValue(Kind(kind), out hexes) && hexes.Count > 0 ? hexes[0] : null;
    }

    public HexCoordinates at(int kind, int i)   // 1-based, as the script counts
    {
        List<HexCoordinates> hexes;
        // The index is 1-based: at(k, 1) reads hexes[0], and 0 or an index past Count gives nil.
        return tiles.TryGetValue(Kind(kind), out hexes) && i >= 1 && i <= hexes.Count ? hexes[i - 1] : null;
    }

    public void add(int kind, HexCoordinates hex) { Open(kind).Add(hex); }

    public void addAll(int kind, List<HexCoordinates> hexes) { Open(kind).AddRange(hexes); }

    public void open(int kind) { Open(kind); }

    /// <summary>
    /// Stores a copy of the given list and replaces any list the kind already had.
    /// </summary>
    public void set(int kind, List<HexCoordinates> hexes) { tiles[Kind(kind)] = new List<HexCoordinates>(hexes); }

    public HexCoordinates removeAt(int kind, int i)          // 1-based
    {
        List<HexCoordinates> hexes;
        if (!tiles.TryGetValue(Kind(kind), out hexes) || i < 1 || i > hexes.Count) return null;
        HexCoordinates hex = hexes[i - 1];
        hexes.RemoveAt(i - 1);
        return hex;
    }

    public void remove(int kind) { tiles.Remove(Kind(kind)); }

    public void merge(TilesLua other)
    {
        if (other == null) return;
        // The other map's hexes go after the ones already stored, with duplicates kept.
        foreach (KeyValuePair<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> pair in other.tiles)
            Open((int)pair.Key).AddRange(pair.Value);
    }

    public List<int> kinds()
    {
        List<int> result = new List<int>();
        foreach (TileIndicatorUtility.tileIndicatorType kind in tiles.Keys) result.Add((int)kind);
        return result;
    }
}
