using System;
using UnityEngine;

/// <summary>
/// Directions on the hex grid as compass bearings in degrees, clockwise from north (+z) with east
/// (+x) at 90, matching HexCoordinates.ToWorldPosition. The six sides are the axial neighbour steps
/// of HexCoordinates.GetNeighborCoords; the six corners (diagonals) lie halfway between two sides.
/// </summary>
public static class DirectionUtility {

	/// <summary>
	/// Values are degrees, so adding 60 turns one side clockwise and adding 180 gives the opposite
	/// side. Scripts see these numbers.
	/// </summary>
	public enum sideHexagonDirections {
		northeast = 30,
		east = 90,
		southeast = 150,
		southwest = 210,
		west = 270,
		northwest = 330
	}

	/// <summary>
	/// The diagonal directions, pointing through a hex's corners, in the same degrees as the sides.
	/// </summary>
	public enum cornerHexagonDirections {
		north = 0,
		northeast = 60,
		southeast = 120,
		south = 180,
		southwest = 240,
		northwest = 300
	}

	static readonly sideHexagonDirections[] SIDES = {
		sideHexagonDirections.northeast, sideHexagonDirections.east, sideHexagonDirections.southeast,
		sideHexagonDirections.southwest, sideHexagonDirections.west, sideHexagonDirections.northwest
	};

	// The one-tile step of each side, in the order of SIDES.
	static readonly HexCoordinates[] STEPS = Steps();

	static HexCoordinates[] Steps() {
		HexCoordinates[] steps = new HexCoordinates[SIDES.Length];
		for (int i = 0; i < SIDES.Length; i++)
			steps[i] = HexCoordinates.GetNeighborCoords(new HexCoordinates(0, 0), SIDES[i]);
		return steps;
	}

	/// <summary>
	/// The side nearest the bearing from one hex to another. On a diagonal the clockwise one of the
	/// two sides is taken; the same hex gives northwest.
	/// </summary>
	public static sideHexagonDirections getSideDirectionFromCoordinates(HexCoordinates from, HexCoordinates to) {
		return NearestSide(to.X - from.X, to.Z - from.Z, null);
	}

	/// <summary>
	/// As above, but on a diagonal the side closer to preferred is taken, and for the same hex
	/// preferred itself.
	/// </summary>
	public static sideHexagonDirections getSideDirectionFromCoordinates(HexCoordinates from, HexCoordinates to, sideHexagonDirections preferred) {
		return NearestSide(to.X - from.X, to.Z - from.Z, preferred);
	}

	/// <summary>
	/// The side the displacement points along; on a diagonal the one closer to the end tile facing.
	/// </summary>
	public static sideHexagonDirections getSideDirectionFromMoveDirection(MoveDirection direction) {
		return NearestSide(direction.xDisplace, direction.zDisplace, direction.endTileFacing);
	}

	/// <summary>
	/// Any angle is wrapped into 0..360 and snapped to the nearest side; an angle exactly between two
	/// sides (0, 60, 120...) gives the clockwise one. E.g. 0 gives northeast, -90 west and 510
	/// southeast.
	/// </summary>
	public static sideHexagonDirections GetHexagonDirectionFromRotation(float degrees) {
		int sector = (int)Math.Floor(RotationUtility.ClampAngle(degrees) / 60f);
		return (sideHexagonDirections)(sector * 60 + 30);
	}

	/// <summary>
	/// The corner direction from a to b when b lies on one of the six diagonals through a (two cube
	/// offsets equal), else null; null for the same hex.
	/// </summary>
	public static cornerHexagonDirections? areHexagonsDiagonal(HexCoordinates a, HexCoordinates b) {
		int dx = b.X - a.X;
		int dy = b.Y - a.Y;
		int dz = b.Z - a.Z;
		if (dx == dy && dz != 0)
			return dz > 0 ? cornerHexagonDirections.north : cornerHexagonDirections.south;
		if (dy == dz && dx != 0)
			return dx > 0 ? cornerHexagonDirections.southeast : cornerHexagonDirections.northwest;
		if (dx == dz && dy != 0)
			return dy < 0 ? cornerHexagonDirections.northeast : cornerHexagonDirections.southwest;
		return null;
	}

	/// <summary>
	/// Bearing in degrees (0..360) from one hex centre to another; 0 for the same hex.
	/// </summary>
	public static float GetAngleBetweenTwoHexagons(HexCoordinates from, HexCoordinates to) {
		Vector3 a = HexCoordinates.ToWorldPosition(from);
		Vector3 b = HexCoordinates.ToWorldPosition(to);
		return Bearing(b.x - a.x, b.z - a.z);
	}

	/// <summary>
	/// The smaller angle between two bearings, 0..180.
	/// </summary>
	public static float AngleDifferenceTwo(float a, float b) {
		float difference = RotationUtility.ClampAngle(a - b);
		return difference > 180f ? 360f - difference : difference;
	}

	/// <summary>
	/// The side nearest the bearing of the world-space vector from one point to the other (height
	/// ignored); the same point gives northeast.
	/// </summary>
	public static sideHexagonDirections GetDirectionBetweenTwoVectors(Vector3 from, Vector3 to) {
		return GetHexagonDirectionFromRotation(Bearing(to.x - from.x, to.z - from.z));
	}

	/// <summary>
	/// The unit vector of a bearing with x east and y north: (sin, cos).
	/// </summary>
	public static Vector2 DegreeToVector2(int degrees) {
		double radians = degrees * Math.PI / 180.0;
		return new Vector2((float)Math.Sin(radians), (float)Math.Cos(radians));
	}

	// Rounded to a thousandth of a degree, so float noise in world positions does not decide which
	// side a vector exactly on a diagonal snaps to.
	static float Bearing(float east, float north) {
		double degrees = Math.Atan2(east, north) * 180.0 / Math.PI;
		return RotationUtility.ClampAngle((float)Math.Round(degrees, 3));
	}

	// The side whose step has the largest cube dot product with the offset is the nearest by
	// bearing; integers keep the tie on a diagonal exact.
	static sideHexagonDirections NearestSide(int dx, int dz, sideHexagonDirections? preferred) {
		int dy = -dx - dz;
		sideHexagonDirections best = SIDES[0];
		int bestScore = int.MinValue;
		for (int i = 0; i < SIDES.Length; i++) {
			int score = dx * STEPS[i].X + dy * STEPS[i].Y + dz * STEPS[i].Z;
			if (score > bestScore || (score == bestScore && WinsTie(SIDES[i], best, preferred))) {
				best = SIDES[i];
				bestScore = score;
			}
		}
		return best;
	}

	static bool WinsTie(sideHexagonDirections candidate, sideHexagonDirections current, sideHexagonDirections? preferred) {
		if (preferred.HasValue) {
			float toCandidate = AngleDifferenceTwo((int)candidate, (int)preferred.Value);
			float toCurrent = AngleDifferenceTwo((int)current, (int)preferred.Value);
			if (toCandidate != toCurrent)
				return toCandidate < toCurrent;
		}
		// Otherwise the clockwise one of two neighbouring sides.
		return RotationUtility.ClampAngle((int)candidate - (int)current) == 60f;
	}
}

public static class RotationUtility {

	/// <summary>
	/// Wraps any angle into 0 (inclusive) to 360 (exclusive), e.g. 390 gives 30 and -90 gives 270.
	/// </summary>
	public static float ClampAngle(float angle) {
		float clamped = angle % 360f;
		if (clamped < 0f)
			clamped += 360f;
		// A tiny negative angle can round up to exactly 360.
		return clamped >= 360f ? clamped - 360f : clamped;
	}
}
