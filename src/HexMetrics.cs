using UnityEngine;

/// <summary>
/// These assume six directions numbered 0 to 5, NE first and NW last, with arithmetic wrapping at
/// both ends. For example, 1 is opposite 4.
/// </summary>
public static class HexDirectionExtensions {
    public static HexDirection Opposite (this HexDirection direction) {
        return (int)direction < 3 ? (direction + 3) : (direction - 3);
    }

    public static HexDirection Previous (this HexDirection direction) {
        return direction == HexDirection.NE ? HexDirection.NW : (direction - 1);
    }

    public static HexDirection Next (this HexDirection direction) {
        return direction == HexDirection.NW ? HexDirection.NE : (direction + 1);
    }
}

public static class HexMetrics {
    // Border between each hex
    public const float outerRadius = 1f;

	// Height of each hex(Point <-> Flat)
    public const float innerRadius = outerRadius * 0.866025404f;

	// How much each hex is going to be elevated
    public const float elevationStep = 0.5f;

	// Fraction of hex mesh that should be solid...used for making streams and rivers in terraces
    public const float solidFactor = 0.95f;
	
    // for blending between back-to-back edges
    public const float blendFactor = 1f - solidFactor;

    public const int terracesPerSlope = 3;
    public const int terraceSteps = 3;
    public const float horizontalTerraceStepSize = 1f / terraceSteps;
    public const float verticalTerraceStepSize = 1f / (terracesPerSlope + 1);
	
	/// <summary>
	/// With 3 steps and a vertical size of 0.25: step 1 moves 1/3 across and 0.25 up, step 2 moves
	/// 2/3 across and still 0.25 up because of integer halving, and step 3 reaches b across and 0.5
	/// up.
	/// </summary>
	public static Vector3 TerraceLerp (Vector3 a, Vector3 b, int step) {
		float h = step * HexMetrics.horizontalTerraceStepSize;
		a.x += (b.x - a.x) * h;
		a.z += (b.z - a.z) * h;
		float v = ((step + 1) / 2) * HexMetrics.verticalTerraceStepSize;
		a.y += (b.y - a.y) * v;
		return a;
	}
    
    // Terrace Color Interpolation
	public static Color TerraceLerp (Color a, Color b, int step) {
		float h = step * HexMetrics.horizontalTerraceStepSize;
		return Color.Lerp(a, b, h);
	}

	/// <summary>
	/// Any difference in elevation counts as a cliff; no edge is sloped.
	/// </summary>
	public static HexEdgeType GetEdgeType (int elevation1, int elevation2) {
		if (elevation1 == elevation2) {
			return HexEdgeType.Flat;
		}
		return HexEdgeType.Cliff;
	}
	
	/// <summary>
	/// The two corners are summed and scaled by blendFactor, 0.05.
	/// </summary>
	public static Vector3 GetBridge (HexDirection direction) {
		return (HexMetrics.corners[(int)direction ] + HexMetrics.corners[(int) direction + 1]) * HexMetrics.blendFactor;
	}

    /// <summary>
    /// The last entry repeats the first, so reading index direction + 1 stays in range for
    /// direction 5.
    /// </summary>
    public static Vector3[] corners = {
        new Vector3(0f, 0f, outerRadius), // 0 TOP
        new Vector3(innerRadius, 0f, 0.5f * outerRadius), // 1 TOP RIGHT
        new Vector3(innerRadius, 0f, -0.5f * outerRadius), // 2 RIGHT BOTTOM
        new Vector3(0f, 0f, -outerRadius), // 3 BOTTOM
        new Vector3(-innerRadius, 0f, -0.5f * outerRadius), // 4 BOTTOM LEFT
        new Vector3(-innerRadius, 0f, 0.5f * outerRadius), // 5 LEFT TOP
        new Vector3(0f, 0f, outerRadius) // 6 TOP
    };

	// Distance from corner towards center to solid & blend factor line
	public static Vector3 GetFirstSolidCorner (HexDirection direction) {
		// Scaled toward the centre to 95% of the corner, leaving the outer 5% for blending.
		return HexMetrics.corners[(int)direction] * solidFactor;
	}
	
	public static Vector3 GetSecondSolidCorner (HexDirection direction) {
		return HexMetrics.corners[(int)direction + 1] * solidFactor;
	}

    public static Vector3 GetFirstCorner (HexDirection direction) {
        return HexMetrics.corners[(int)direction];
    }

    public static Vector3 GetSecondCorner (HexDirection direction) {
        return HexMetrics.corners[(int)direction + 1];
    }
}
