using UnityEngine;

/// <summary>
/// A unit action plus a relative displacement and end facing. moveId is not part of equality or the
/// hash, so two moves with different ids still compare equal.
/// </summary>
[System.Serializable]
[SerializeAll]
public class Move : TyrantSerializable
{
    public BattleUnitSerializable.UnitAction action;


    public MoveDirection moveDirection;



    public int moveId;


    /// <summary>
    /// Leaves action at its enum default and gives a zero displacement facing east, so
    /// moveDirection is never null for a default-built move.
    /// </summary>
    public Move()
    {
        moveDirection = new MoveDirection();
    }

    public Move(BattleUnitSerializable.UnitAction action, sbyte xDisplace, sbyte zDisplace,
                DirectionUtility.sideHexagonDirections endTileFacing)
    {
        this.action = action;
        moveDirection = new MoveDirection(xDisplace, zDisplace, endTileFacing);
    }

    public Move(BattleUnitSerializable.UnitAction action, MoveDirection moveDirection)
    {
        this.moveDirection = moveDirection;
        this.action = action;
    }

    //Check Move equals
    public override bool Equals(object obj)
    {
        if (obj == null || !(obj is Move))
            return false;

        Move that = (Move)obj;
       
        
        return (action == that.action &&
                moveDirection.Equals(that.moveDirection));
    }

    public override int GetHashCode()
    {
        // Mixes action, then direction, with the 17/23 scheme over the same fields Equals
        // compares; keep the two in step.
        int hash = unchecked(17 * 23 + action.GetHashCode());
        hash = hash * 23 + moveDirection.GetHashCode();
        return hash;

    }

    public override string ToString()
    {
        return "action: " +  action.ToString() + " moveDirection: [" +  moveDirection.ToString() + "]";

    }

    // === LUA API SUPPORT ===

    /// <summary>Deep copy, including <see cref="moveId"/>.</summary>
    public Move Copy()
    {
        Move copy = new Move(action, moveDirection.makeCopy());
        copy.moveId = moveId; // Equals() ignores moveId, so carry it explicitly.
        return copy;
    }

    public static Move CopyOf(Move move) { return move == null ? null : move.Copy(); }

    /// <summary>
    /// Two nulls count as the same move; one null and one non-null never do.
    /// </summary>
    public static bool Same(Move a, Move b)
    {
        if (a == null || b == null)
            return a == null && b == null;
        return a.Equals(b);
    }

    public static string Describe(Move move) { return move == null ? "none" : move.ToString(); }
    // === END LUA API SUPPORT ===


    // === LUA GHOST STEP ===
    // A ghost step is encoded as action GHOSTMOVE plus the displacement
    // between two tiles.

    /// <summary>A delta-only ghost step between two tiles.</summary>
    public static Move GhostStep(HexCoordinates from, HexCoordinates to)
    {
        // Only the displacement carries meaning here; the facing is always east. The sbyte casts
        // wrap when a coordinate difference falls outside -128..127, e.g. 130 becomes -126.
        return new Move(BattleUnitSerializable.UnitAction.GHOSTMOVE,
            (sbyte)(to.X - from.X), (sbyte)(to.Z - from.Z),
            DirectionUtility.sideHexagonDirections.east);
    }

    /// <summary>The absolute tile a ghost step puts the mover on.</summary>
    public HexCoordinates GhostStepFrom(HexCoordinates from)
    {
        // Adds the stored displacement to from, e.g. from (3,5) with displacement (-1,2) gives
        // (2,7).
        return moveDirection.newHexCoordinates(from);
    }

    public static bool IsGhostMove(Move move)
    {
        return move != null && move.action == BattleUnitSerializable.UnitAction.GHOSTMOVE;
    }
    // === END LUA GHOST STEP ===
}
