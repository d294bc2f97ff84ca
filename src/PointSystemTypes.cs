/// <summary>
/// Two scoring modes; KILLS comes first, so it is the default zero value.
/// </summary>
public enum PointSystemTypes
{
	KILLS,
	LASTSTANDING
}
