/// <summary>
/// Lists twenty animation kinds, including four numbered attack variants and four numbered cast
/// variants.
/// </summary>
public enum AnimationType
{
	STATUE,
	FACE,
	DEATH,
	WALK,
	RUN,
	KNOCKBACK,
	JUMP,
	LAND,
	SLIP,
	DASHATTACK,
	GUARD,
	ROLL,
	ATTACK1,
	ATTACK2,
	ATTACK3,
	ATTACK4,
	CAST1,
	CAST2,
	CAST3,
	CAST4
}
