/*
 * Represents a hex cell in axial coordinates (x, z) plus an integer height, and converts between
 * these and Unity world positions. The third cube coordinate Y is derived as -X - Z, so the three
 * always sum to zero. The distance formula and the rounding in FromPosition both rely on that sum.
 * Equality and hashing use only X, Y and Z, so two coordinates that differ only in height are
 * equal and share a dictionary key.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[Serializable]
[SerializeAll]
public class HexCoordinates : TyrantSerializable
{
    public int x;
    public int z;
    public int height;

    /// <summary>
    /// Excluded from both XML and binary serialization, so these positions do not survive a save
    /// and load.
    /// </summary>
    [System.NonSerialized][XmlIgnore][DoNotSerialize] public Vector3 startPoint;
    [System.NonSerialized][XmlIgnore][DoNotSerialize] public Vector3 endPoint;

    public int X {
        get { return x; }
    }

    public int Z {
        get { return z; }
    }

    public int Y {
        get { return -X - Z; }
    }

    public int Height {
        get { return height; }
    }

    public HexCoordinates() : this(0, 0, 0) {
    }

    public HexCoordinates(int x, int z) : this(x, z, 0) {
    }

    public HexCoordinates(int x, int z, int height) {
        this.x = x;
        this.z = z;
        this.height = height;
    }

    /// <summary>
    /// Moves distance steps by changing x, z or both. For example, (2, 5) southeast by 3 gives (5,
    /// 2). The result always has height 0, whatever the input's height.
    /// </summary>
    public static HexCoordinates GetNeighborCoords(HexCoordinates hexPosition, DirectionUtility.sideHexagonDirections direction, int distance) {
        switch (direction) {
            case DirectionUtility.sideHexagonDirections.northeast:
                return new HexCoordinates(hexPosition.x, hexPosition.z + distance);
            case DirectionUtility.sideHexagonDirections.east:
                return new HexCoordinates(hexPosition.x + distance, hexPosition.z);
            case DirectionUtility.sideHexagonDirections.southeast:
                return new HexCoordinates(hexPosition.x + distance, hexPosition.z - distance);
            case DirectionUtility.sideHexagonDirections.southwest:
                return new HexCoordinates(hexPosition.x, hexPosition.z - distance);
            case DirectionUtility.sideHexagonDirections.west:
                return new HexCoordinates(hexPosition.x - distance, hexPosition.z);
            case DirectionUtility.sideHexagonDirections.northwest:
                return new HexCoordinates(hexPosition.x - distance, hexPosition.z + distance);
            default:
                throw new ArgumentException(String.Format("Problem with parameter"), "direction: "+direction.ToString());
        }
    }

    public static HexCoordinates GetNeighborCoords(HexCoordinates hexPosition, DirectionUtility.sideHexagonDirections direction) {
        return GetNeighborCoords(hexPosition, direction, 1);
    }

    public static List<HexCoordinates> GetHexLine(HexCoordinates hexPosition, DirectionUtility.sideHexagonDirections direction, int distance) {
        // The start cell seeds the list so each step can build on the previous entry. It is then
        // removed, so only the cells after the start remain. A zero or negative distance gives an
        // empty list.
        List<HexCoordinates> list = new List<HexCoordinates> { hexPosition };
        for (int i = 1; i <= distance; ++i) {
            list.Add(GetNeighborCoords(list[i-1], direction));
        }
        list.RemoveAt(0);
        return list;
    }

    public static HexCoordinates FromOffsetCoordinates(int x, int z, int height) {
        // Shifts x back by half the row index. Integer division truncates toward zero, so offset
        // (3, 5) gives axial (1, 5) and (3, -5) gives (5, -5).
        return new HexCoordinates(x - z / 2, z, height);
    }

    public static Vector3 ToWorldPosition(HexCoordinates hexPosition) {
        // Each step in z moves half a hex width sideways and 1.5 outer radii forward, which
        // staggers the rows. For example, axial (1, 2) lands at x = 4 * innerRadius and z = 3.
        float x = (hexPosition.X + hexPosition.Z * 0.5f) * (HexMetrics.innerRadius * 2f);
        float y = hexPosition.Height * (HexMetrics.elevationStep);
        float z = hexPosition.Z * (HexMetrics.outerRadius) * 1.5f;

        return new Vector3(x, y, z);
    }

    public static Vector3 ToWorldPositionOffset(HexCoordinates hexPosition, DirectionUtility.sideHexagonDirections offsetDirection) {
        return ToWorldPositionOffset(hexPosition, offsetDirection, 3f / 16f); // 0.1875f
    }

    public static Vector3 ToWorldPositionOffset(HexCoordinates hexPosition, DirectionUtility.sideHexagonDirections offsetDirection, float offset) {
        // The enum value is passed as degrees. The unit vector nudges the axial position before
        // the same projection as ToWorldPosition, so the offset is measured in axial units, not
        // world units.
        Vector2 unitVector = DirectionUtility.DegreeToVector2((int)offsetDirection);
        unitVector.Normalize();
        unitVector *= offset;

        Vector3 offsetPosition = new Vector3(hexPosition.x, 0.0f, hexPosition.z) + new Vector3(unitVector.x, 0.0f, unitVector.y);

        float x = (offsetPosition.x + offsetPosition.z * 0.5f) * (HexMetrics.innerRadius * 2f);
        float y = hexPosition.Height * (HexMetrics.elevationStep);
        float z = offsetPosition.z * (HexMetrics.outerRadius) * 1.5f;

        return new Vector3(x, y, z);
    }

    public static int DistanceBetweenTwoCoordinates(HexCoordinates startPos, HexCoordinates endPos) {
        if (startPos == null || endPos == null) return 0;
        // Cube distance is half the sum of the three coordinate differences. For example, (0, 0)
        // to (2, -1) has Y going from 0 to -1, so (2 + 1 + 1) / 2 = 2. Height is ignored, and a
        // null argument gives 0.
        return (Mathf.Abs(startPos.x - endPos.x) + Mathf.Abs(startPos.Y - endPos.Y) +
            Mathf.Abs(startPos.z - endPos.z)) / 2;
    }

    public static int HeightBetweenTwoCoordinates(HexCoordinates startPos, HexCoordinates endPos) {
        return startPos.Height - endPos.Height;
    }

    public static MoveDirection MoveDirectionBetweenTwoCoordinates(HexCoordinates startPos, HexCoordinates endPos) {
        // Each axial difference is narrowed to sbyte, and height plays no part in the direction.
        return new MoveDirection((sbyte)(endPos.X - startPos.X), (sbyte)(endPos.Z - startPos.Z));
    }

    public static HexCoordinates FromPosition(Vector3 position) {
        // Inverts ToWorldPosition into fractional cube coordinates. x and y start as plus and
        // minus the count of hex widths, and each 3 outer radii of z shifts both down by one.
        float x = position.x / (HexMetrics.innerRadius * 2f);
        float y = -x;

        float offset = position.z / (HexMetrics.outerRadius * 3f);
        x -= offset;
        y -= offset;

        int iX = Mathf.RoundToInt(x);
        int iY = Mathf.RoundToInt(y);
        int iZ = Mathf.RoundToInt(-x - y);

        // Rounding each coordinate on its own can break the x + y + z = 0 rule. When it does, the
        // coordinate with the largest rounding error is recomputed from the other two. When y has
        // the largest error, nothing changes because iY is not used afterwards.
        if (iX + iY + iZ != 0) {
            float dX = Mathf.Abs(x - iX);
            float dY = Mathf.Abs(y - iY);
            float dZ = Mathf.Abs(-x - y - iZ);

            if (dX > dY && dX > dZ) {
                iX = -iY - iZ;
            }
            else if (dZ > dY) {
                iZ = -iX - iY;
            }
        }

        // Height is rounded to the nearest whole elevation step.
        float height = position.y / (HexMetrics.elevationStep);

        return new HexCoordinates(iX, iZ, Mathf.RoundToInt(height));
    }

    public override string ToString() {
        return "(" + X.ToString() + ", " + Z.ToString() + ", " + Height.ToString() + ")";
    }

    public string ToStringOnSeparateLines() {
        return X.ToString() + "\n" + Z.ToString();
    }

    public override int GetHashCode() {
        // unchecked lets the multiply-add wrap on overflow instead of throwing. Height is left out
        // to match Equals.
        unchecked {
            // use fixed seed seeds to use the same behavior across a session
            // prefer seeds that are co-prime
            int hash = 17;
            hash = hash * 23 + X.GetHashCode();
            hash = hash * 23 + Y.GetHashCode();
            hash = hash * 23 + Z.GetHashCode();
            return hash;
        }
    }

    public override bool Equals(object obj) {
        if (obj == null || !(obj is HexCoordinates)) {
            return false;
        }

        var _obj = (HexCoordinates)obj;
        // Height is not compared, matching GetHashCode.
        if (_obj.X == X && _obj.Y == Y && _obj.Z == Z)
            return true;

        return false;
    }
}
