using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Coordinates, directions, and the arithmetic between them.
/// 
///     Hex.distance(a, b)            how far apart
///     Hex.heightBetween(a, b)       how much higher b is
///     Hex.neighbor(a, d)            one step
///     Hex.neighborAt(a, d, 3)       three steps
///     Hex.line(a, d, 3)             the hexes along three steps
///     Hex.between(a, b)             the move direction from a to b
///     Hex.key(a)                    "x,z", for a table
/// </summary>
[MoonSharpUserData]
public class LuaHex
{
    /// <summary>Between a and b, going on `extra` hexes further along the line.</summary>
    public static HexCoordinates beyond(HexCoordinates a, HexCoordinates b, int extra, DynValue lean = null)
    {
        // Counted on the original pair; the lerp below scales by (distance + extra) / distance.
        int distance = HexCoordinates.DistanceBetweenTwoCoordinates(a, b);
        // Zero distance would divide by zero in the lerp factor.
        if (distance == 0) throw new ScriptRuntimeException("beyond: a and b are the same tile");
        Vector3 from = HexCoordinates.ToWorldPosition(a);
        // leaning nudges the far end slightly toward one side of b
        Vector3 to = lean == null || lean.IsNil()
            ? HexCoordinates.ToWorldPosition(b)
            : HexCoordinates.ToWorldPositionOffset(b, (DirectionUtility.sideHexagonDirections)(int)lean.Number, 0.001f);
        // Unclamped so factors above 1 extrapolate past b: distance 2, extra 3 gives factor 2.5,
        // landing five hexes out from a; a negative extra stops short of b.
        return HexCoordinates.FromPosition(Vector3.LerpUnclamped(from, to, (float)(distance + extra) / distance));
    }

    /// <summary>
    /// Turns a nil argument into a script error naming the Hex function, not a null reference
    /// deeper in.
    /// </summary>
    private static HexCoordinates Need(HexCoordinates hex, string function)
    {
        if (hex == null) throw new ScriptRuntimeException("Hex." + function + ": expected a hex, got nil");
        return hex;
    }
    private static MoveDirection Need(MoveDirection direction, string function)
    {
        if (direction == null) throw new ScriptRuntimeException("Hex." + function + ": expected a move direction, got nil");
        return direction;
    }

    /// <summary>A new hex at (x, z).</summary>
    public static HexCoordinates @new(int x, int z) { return new HexCoordinates(x, z); }

    public static int distance(HexCoordinates a, HexCoordinates b) { return HexCoordinates.DistanceBetweenTwoCoordinates(Need(a, "distance"), Need(b, "distance")); }
    public static int heightBetween(HexCoordinates a, HexCoordinates b) { return HexCoordinates.HeightBetweenTwoCoordinates(Need(b, "heightBetween"), Need(a, "heightBetween")); }

    public static HexCoordinates neighbor(HexCoordinates a, int direction) { return HexCoordinates.GetNeighborCoords(Need(a, "neighbor"), (DirectionUtility.sideHexagonDirections)direction); }
    public static HexCoordinates neighborAt(HexCoordinates a, int direction, int n) { return HexCoordinates.GetNeighborCoords(Need(a, "neighborAt"), (DirectionUtility.sideHexagonDirections)direction, n); }
    public static List<HexCoordinates> line(HexCoordinates a, int direction, int n) { return HexCoordinates.GetHexLine(Need(a, "line"), (DirectionUtility.sideHexagonDirections)direction, n); }

    /// <summary>The move direction from a to b.</summary>
    public static MoveDirection between(HexCoordinates a, HexCoordinates b) { return HexCoordinates.MoveDirectionBetweenTwoCoordinates(Need(a, "between"), Need(b, "between")); }
    /// <summary>Where a direction points from a: `a + d`, as a method instead.</summary>
    public static HexCoordinates add(HexCoordinates a, MoveDirection d) { return Need(d, "add").newHexCoordinates(Need(a, "add")); }

    /// <summary>The side direction from a toward b, given an offset direction.</summary>
    public static int directionTo(HexCoordinates a, HexCoordinates b, int offset)
    { return (int)DirectionUtility.getSideDirectionFromCoordinates(Need(a, "directionTo"), Need(b, "directionTo"), (DirectionUtility.sideHexagonDirections)offset); }
    /// <summary>The side direction from a toward b.</summary>
    public static int directionToward(HexCoordinates a, HexCoordinates b)
    { return (int)DirectionUtility.getSideDirectionFromCoordinates(Need(a, "directionToward"), Need(b, "directionToward")); }
    /// <summary>The side direction a move direction points along.</summary>
    public static int directionOf(MoveDirection d)
    { return (int)DirectionUtility.getSideDirectionFromMoveDirection(Need(d, "directionOf")); }
    /// <summary>The direction a rotation in degrees points along.</summary>
    public static int rotate(double degrees)
    { return (int)DirectionUtility.GetHexagonDirectionFromRotation((float)degrees); }
    /// <summary>The corner direction between a and b when they lie on a diagonal, else nil.</summary>
    public static DynValue diagonal(HexCoordinates a, HexCoordinates b)
    {
        DirectionUtility.cornerHexagonDirections? d = DirectionUtility.areHexagonsDiagonal(Need(a, "diagonal"), Need(b, "diagonal"));
        return d.HasValue ? DynValue.NewNumber((int)d.Value) : DynValue.Nil;
    }
    /// <summary>A move direction by (x, z), facing a side.</summary>
    public static MoveDirection direction(int x, int z, int facing = 90) { return new MoveDirection((sbyte)x, (sbyte)z, (DirectionUtility.sideHexagonDirections)facing); }

    /// <summary>
    /// Nil passes through instead of throwing, unlike the functions that use Need.
    /// </summary>
    public static MoveDirection copyDirection(MoveDirection d) { return d == null ? null : d.makeCopy(); }
    /// <summary>"x,z", for use as a table key.</summary>
    public static string key(HexCoordinates a) { return Need(a, "key").X + "," + a.Z; }

    /// <summary>How something is to get there: a direction, a move type, and up or down.</summary>
    public static TranslatorVector vector(MoveDirection force = null, int moveType = 0, int jump = 0, int fall = 0) { return new TranslatorVector { force = force, moveType = (MoveType)moveType, jump = jump, fall = fall }; }
    /// <summary>A copy of a vector to spend or change without it following what it was copied from.</summary>
    public static TranslatorVector copyVector(TranslatorVector tv) { return tv == null ? null : (TranslatorVector)tv.CreateCopy(); }
}
