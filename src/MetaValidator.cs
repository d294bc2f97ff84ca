using UnityEngine;

/// <summary>
/// Reports what would break a battle under these rules: a job whose kit names an ability or
/// passive with no definition, an ultimate slot holding no ultimate, a job without health, a gender
/// whose passive has no definition. It only logs.
/// </summary>
public static class MetaValidator
{
	public static void LogProblems(GameSettings rules) {
		foreach (UnitMeta job in rules.jobsMeta.jobMap.Values) {
			string missing = job.MissingDefinition(rules.abilitiesMeta, rules.passivesMeta);
			if (missing != null)
				Debug.LogWarning("[Rules] job " + job.job + ": " + missing);
			if (job.ultimate != null && !typeof(UltimateInstance).IsAssignableFrom(job.ultimate.instanceType))
				Debug.LogWarning("[Rules] job " + job.job + ": ultimateId " + job.ultimateId + " is not an ultimate");
			if (job.maxHealth <= 0)
				Debug.LogWarning("[Rules] job " + job.job + ": maxHealth is " + job.maxHealth);
		}
		foreach (GenderMeta gender in rules.gendersMeta.genderMap.Values) {
			if (!rules.passivesMeta.passiveMap.ContainsKey(gender.jobPassiveId))
				Debug.LogWarning("[Rules] gender " + gender.gender + ": jobPassiveId " + gender.jobPassiveId + " is not a defined passive");
		}
	}
}
