/// <summary>
/// Classifies the edge between two hex cells as Flat, Slope or Cliff.
/// </summary>
public enum HexEdgeType
{
	Flat,
	Slope,
	Cliff
}
