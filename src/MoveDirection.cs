/*
 * A relative hex step: signed x and z offsets plus the facing at the end tile, compared by value
 * over all three fields. It can apply itself to a coordinate or turn itself into a world-space
 * offset.
 */
using UnityEngine;

[System.Serializable]
[SerializeAll]
public class MoveDirection : TyrantSerializable
{
    /// <summary>
    /// Signed bytes, so each offset lies within -128 to 127.
    /// </summary>
    public sbyte xDisplace;
    public sbyte zDisplace;
    public DirectionUtility.sideHexagonDirections endTileFacing;


    /// <summary>
    /// The default is a zero step facing east.
    /// </summary>
    public MoveDirection()
    {
        xDisplace = 0;
        zDisplace = 0;
        endTileFacing = DirectionUtility.sideHexagonDirections.east;
    }

    /// <summary>
    /// A new instance with the same three values, so changing the copy leaves this one untouched.
    /// </summary>
    public MoveDirection makeCopy()
    {
        return new MoveDirection(xDisplace, zDisplace, endTileFacing);
    }

    /// <summary>
    /// Offsets stay at their default of 0.
    /// </summary>
    public MoveDirection(DirectionUtility.sideHexagonDirections endTileFacing)
    {
        this.endTileFacing = endTileFacing;
    }

    public MoveDirection(sbyte xDisplace, sbyte zDisplace, DirectionUtility.sideHexagonDirections endTileFacing)
    {
        this.xDisplace = xDisplace;
        this.zDisplace = zDisplace;
        this.endTileFacing = endTileFacing;
    }

    public MoveDirection(sbyte xDisplace, sbyte zDisplace)
    {
        this.xDisplace = xDisplace;
        this.zDisplace = zDisplace;
        this.endTileFacing = DirectionUtility.sideHexagonDirections.east;
    }

    public Vector3 ToVector3()
    {
        // Applies the step at the origin and subtracts the two world positions, which gives the
        // offset in world space.
        HexCoordinates one = new HexCoordinates(0,0);
        HexCoordinates two = newHexCoordinates(one);

        Vector3 one_v = HexCoordinates.ToWorldPosition(one);
        Vector3 two_v = HexCoordinates.ToWorldPosition(two);
        return two_v - one_v;
    }

    public HexCoordinates newHexCoordinates(HexCoordinates start)
    {

        // E.g. a start of (3,5) with offsets (-1,2) gives (2,7).
        return new HexCoordinates(start.x + xDisplace, start.z + zDisplace);
    }

    //Check Move equals
    public override bool Equals(object obj)
    {
        if (obj == null || !(obj is MoveDirection))
            return false;

        MoveDirection that = (MoveDirection)obj;

        return (xDisplace == that.xDisplace &&
                zDisplace == that.zDisplace &&
                endTileFacing == that.endTileFacing);
    }

    public override int GetHashCode()
    {
        // Uses the same three fields as Equals, so equal directions hash alike.
        int hash = unchecked(17 * 23 + xDisplace.GetHashCode());
        hash = hash * 23 + zDisplace.GetHashCode();
        hash = hash * 23 + endTileFacing.GetHashCode();
        return hash;

    }

    public override string ToString()
    {
        return "xDisplace: " + xDisplace.ToString() +
                " zDisplace: " + zDisplace.ToString() +
                " endTileFacing: " + endTileFacing.ToString();

    }
}
