using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

/// <summary>
/// A job's kit: the ids are what is saved, and the linked definitions are what units are made
/// from. The job itself is the name of the job's XML element.
/// </summary>
[Serializable]
[SerializeAll]
public class UnitMeta
{
	[XmlIgnore] public JobUtility.JobEnum job;

	public float maxHealth;

	public AbilityUtility.AbilityEnum abilityOneId;
	public AbilityUtility.AbilityEnum abilityTwoId;
	public AbilityUtility.AbilityEnum abilityThreeId;
	public AbilityUtility.AbilityEnum abilityFourId;
	public AbilityUtility.AbilityEnum ultimateId;
	public AbilityUtility.PassiveEnum jobPassiveId;
	public AbilityUtility.PassiveEnum archetypePassiveId;

	// Linked by JobsMeta.LinkDefinitions; null when the id has no definition.
	[NonSerialized][XmlIgnore][DoNotSerialize] public AbilityMeta abilityOne;
	[NonSerialized][XmlIgnore][DoNotSerialize] public AbilityMeta abilityTwo;
	[NonSerialized][XmlIgnore][DoNotSerialize] public AbilityMeta abilityThree;
	[NonSerialized][XmlIgnore][DoNotSerialize] public AbilityMeta abilityFour;
	[NonSerialized][XmlIgnore][DoNotSerialize] public AbilityMeta ultimate;
	[NonSerialized][XmlIgnore][DoNotSerialize] public PassiveMeta jobPassive;
	[NonSerialized][XmlIgnore][DoNotSerialize] public PassiveMeta archetypePassive;

	internal void Link(AbilitiesMeta abilities, PassivesMeta passives) {
		abilityOne = Ability(abilities, abilityOneId);
		abilityTwo = Ability(abilities, abilityTwoId);
		abilityThree = Ability(abilities, abilityThreeId);
		abilityFour = Ability(abilities, abilityFourId);
		ultimate = Ability(abilities, ultimateId);
		jobPassive = Passive(passives, jobPassiveId);
		archetypePassive = Passive(passives, archetypePassiveId);
	}

	/// <summary>
	/// Null when every ability and passive the job names is defined, else what is missing (the
	/// first one).
	/// </summary>
	public string MissingDefinition(AbilitiesMeta abilities, PassivesMeta passives) {
		return MissingAbility("abilityOneId", abilityOneId, abilities)
			?? MissingAbility("abilityTwoId", abilityTwoId, abilities)
			?? MissingAbility("abilityThreeId", abilityThreeId, abilities)
			?? MissingAbility("abilityFourId", abilityFourId, abilities)
			?? MissingAbility("ultimateId", ultimateId, abilities)
			?? MissingPassive("jobPassiveId", jobPassiveId, passives)
			?? MissingPassive("archetypePassiveId", archetypePassiveId, passives);
	}

	static AbilityMeta Ability(AbilitiesMeta abilities, AbilityUtility.AbilityEnum id) {
		AbilityMeta meta;
		abilities.abilityMap.TryGetValue(id, out meta);
		return meta;
	}

	static PassiveMeta Passive(PassivesMeta passives, AbilityUtility.PassiveEnum id) {
		PassiveMeta meta;
		passives.passiveMap.TryGetValue(id, out meta);
		return meta;
	}

	static string MissingAbility(string field, AbilityUtility.AbilityEnum id, AbilitiesMeta abilities) {
		if (Ability(abilities, id) != null) return null;
		return (int)id < 0 ? field + " is missing or names no ability" : field + " " + id + " is not a defined ability";
	}

	static string MissingPassive(string field, AbilityUtility.PassiveEnum id, PassivesMeta passives) {
		if (Passive(passives, id) != null) return null;
		return (int)id < 0 ? field + " is missing or names no passive" : field + " " + id + " is not a defined passive";
	}
}

/// <summary>
/// A job from a jobs/ script. Its ids start out as no ability or passive (-1), so one the script
/// leaves out or names wrongly is caught by MissingDefinition instead of becoming ATTACK.
/// </summary>
[Serializable]
[SerializeAll]
public class ScriptedJob : UnitMeta
{
	const AbilityUtility.AbilityEnum NO_ABILITY = (AbilityUtility.AbilityEnum)(-1);
	const AbilityUtility.PassiveEnum NO_PASSIVE = (AbilityUtility.PassiveEnum)(-1);

	/// <summary>
	/// Jobs are put in order of this, then of their job number.
	/// </summary>
	public int order;

	public ScriptedJob() {
		abilityOneId = abilityTwoId = abilityThreeId = abilityFourId = ultimateId = NO_ABILITY;
		jobPassiveId = archetypePassiveId = NO_PASSIVE;
	}
}

/// <summary>
/// The settings' jobs. The list is what is saved, as one element per job named after it
/// (&lt;SKIRMISHER&gt;...&lt;/SKIRMISHER&gt;), so the defaults can be merged by name. Jobs from
/// scripts only go into the map.
/// </summary>
[Serializable]
[SerializeAll]
public class JobsMeta : IXmlSerializable
{
	public static JobsMeta instance;

	public List<UnitMeta> jobs = new List<UnitMeta>();

	[NonSerialized][XmlIgnore][DoNotSerialize] public Dictionary<JobUtility.JobEnum, UnitMeta> jobMap;

	static readonly Dictionary<string, XmlSerializer> SERIALIZERS = new Dictionary<string, XmlSerializer>(StringComparer.Ordinal);

	public void RefreshMap(AbilitiesMeta abilities, PassivesMeta passives) {
		jobMap = new Dictionary<JobUtility.JobEnum, UnitMeta>();
		foreach (UnitMeta job in jobs)
			jobMap[job.job] = job;
		LinkDefinitions(abilities, passives);
	}

	/// <summary>
	/// Adds a scripted job, or replaces the job of the same number.
	/// </summary>
	public void Put(ScriptedJob job) {
		jobMap[job.job] = job;
	}

	/// <summary>
	/// Links every job in the map to the definitions now in the maps.
	/// </summary>
	public void LinkDefinitions(AbilitiesMeta abilities, PassivesMeta passives) {
		foreach (UnitMeta job in jobMap.Values)
			job.Link(abilities, passives);
	}

	public XmlSchema GetSchema() {
		return null;
	}

	/// <summary>
	/// Elements that name no job are skipped.
	/// </summary>
	public void ReadXml(XmlReader reader) {
		jobs = new List<UnitMeta>();
		if (reader.IsEmptyElement) {
			reader.Read();
			return;
		}
		reader.ReadStartElement();
		reader.MoveToContent();
		while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None) {
			JobUtility.JobEnum job;
			if (reader.NodeType == XmlNodeType.Element && Enum.TryParse(reader.LocalName, out job)
				&& Enum.IsDefined(typeof(JobUtility.JobEnum), job)) {
				UnitMeta meta = (UnitMeta)Serializer(reader.LocalName).Deserialize(reader);
				meta.job = job;
				jobs.Add(meta);
			} else {
				reader.Skip();
			}
			reader.MoveToContent();
		}
		reader.ReadEndElement();
	}

	/// <summary>
	/// Only jobs the JobEnum defines are written.
	/// </summary>
	public void WriteXml(XmlWriter writer) {
		XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
		ns.Add("", "");
		foreach (UnitMeta job in jobs) {
			if (!Enum.IsDefined(typeof(JobUtility.JobEnum), job.job)) continue;
			Serializer(job.job.ToString()).Serialize(writer, job, ns);
		}
	}

	// A serializer is made once per element name: each one builds its own code.
	static XmlSerializer Serializer(string name) {
		lock (SERIALIZERS) {
			XmlSerializer serializer;
			if (!SERIALIZERS.TryGetValue(name, out serializer)) {
				serializer = new XmlSerializer(typeof(UnitMeta), new XmlRootAttribute(name));
				SERIALIZERS[name] = serializer;
			}
			return serializer;
		}
	}
}

[Serializable]
[SerializeAll]
public class GenderMeta
{
	public GenderUtility.GenderEnum gender;
	/// <summary>
	/// The passive every unit of this gender has.
	/// </summary>
	public AbilityUtility.PassiveEnum jobPassiveId;
}

/// <summary>
/// Genders come from the settings only (there are no gender scripts).
/// </summary>
[Serializable]
[SerializeAll]
public class GendersMeta
{
	public static GendersMeta instance;

	public List<GenderMeta> genders = new List<GenderMeta>();

	[NonSerialized][XmlIgnore][DoNotSerialize] public Dictionary<GenderUtility.GenderEnum, GenderMeta> genderMap;

	public void RefreshMap() {
		genderMap = new Dictionary<GenderUtility.GenderEnum, GenderMeta>();
		foreach (GenderMeta gender in genders)
			genderMap[gender.gender] = gender;
	}
}
