/// <summary>
/// Five movement styles; NONE comes first, so it is the enum's default zero value.
/// </summary>
public enum MoveType
{
	NONE,
	DECELERATE,
	LINEAR,
	INSTANT,
	JUMP
}
