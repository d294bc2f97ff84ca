/// <summary>
/// Six hex neighbour directions, declared clockwise from NE, with values 0 through 5.
/// </summary>
public enum HexDirection
{
	NE,
	E,
	SE,
	SW,
	W,
	NW
}
