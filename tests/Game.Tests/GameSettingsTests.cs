/*
 * Checks how GameSettings reads match rules from XML. Fields a file leaves out come from the
 * default rules file, and a job's ability kit always comes from the defaults. Save and Load
 * round-trip the rules, and an out-of-range value or a dotted game name makes Load throw
 * SettingLoadException. Each test builds its file from the default document, taking element names
 * from it rather than writing them out, and writes it into a temporary folder of its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

/// <summary>Match rules read from files, merged with Resources/Settings/defaultGameSettings.xml.</summary>
public class GameSettingsTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own empty folder, and
	/// Dispose removes it with everything in it.
	/// </summary>
	readonly string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));

	public GameSettingsTests() { Directory.CreateDirectory(folder); }

	public void Dispose() { Directory.Delete(folder, true); }

	static XmlDocument Defaults()
	{
		var doc = new XmlDocument();
		doc.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "Settings", "defaultGameSettings.xml"));
		return doc;
	}

	/// <summary>
	/// The first child element of jobsMeta under the root; its name serves as the job element name,
	/// so the tests need not know it.
	/// </summary>
	static XmlElement FirstJob(XmlDocument doc) { return (XmlElement)doc.DocumentElement.SelectSingleNode("jobsMeta/*"); }

	/// <summary>
	/// Every call overwrites the same rules.xml, so only the latest text is read.
	/// </summary>
	GameSettings Load(string xml)
	{
		string path = Path.Combine(folder, "rules.xml");
		File.WriteAllText(path, xml);
		return new GameSettings().Load(path);
	}

	[Fact]
	public void MissingFieldsLoadWithTheDefaultsFilledIn()
	{
		GameSettings defaults = new GameSettings().Load();
		XmlDocument doc = Defaults();
		string root = doc.DocumentElement.Name, job = FirstJob(doc).Name;
		// Always in 1..MAX_MAP_SIZE and never the default: with a maximum of 20, a default of 12
		// becomes 13 and a default of 20 becomes 1.
		int mapSize = defaults.mapSize % SettingsConstants.MAX_MAP_SIZE + 1;
		float health = defaults.jobsMeta.jobs[0].maxHealth + 1;

		GameSettings rules = Load("<" + root + "><gameName>Mine</gameName><mapSize>" + mapSize + "</mapSize><jobsMeta><" + job
			+ "><maxHealth>" + health + "</maxHealth></" + job + "></jobsMeta></" + root + ">");

		Assert.Equal(new object[] { "Mine", mapSize, health }, new object[] { rules.gameName, rules.mapSize, rules.jobsMeta.jobs[0].maxHealth });
		// With the three changed fields put back, equal XML shows that every other field was
		// filled from the defaults.
		rules.gameName = defaults.gameName;
		rules.mapSize = defaults.mapSize;
		rules.jobsMeta.jobs[0].maxHealth = defaults.jobsMeta.jobs[0].maxHealth;
		Assert.Equal(defaults.ToXML(), rules.ToXML());
	}

	[Fact]
	public void TheDefaultKitsWinOverAJobsKitInTheFile()
	{
		XmlDocument doc = Defaults();
		XmlElement job = FirstJob(doc);
		string kit = job["abilityOneId"].InnerText;
		// Any ability name other than the default one, so a kept default can be told apart from a
		// value read from the file.
		job["abilityOneId"].InnerText = Enum.GetNames(typeof(AbilityUtility.AbilityEnum)).First(a => a != kit);
		job["maxHealth"].InnerText = "77";

		UnitMeta loaded = Load(doc.OuterXml).jobsMeta.jobs[0];

		Assert.Equal(kit, loaded.abilityOneId.ToString());
		Assert.Equal(77f, loaded.maxHealth);
	}

	[Fact]
	public void SaveThenLoadGivesTheSameRules()
	{
		GameSettings rules = new GameSettings().Load();
		rules.gameName = "Saved Game";
		rules.fogOfWar = !rules.fogOfWar;
		rules.flankingMultiplier = 1.25f;
		rules.jobsMeta.jobs[0].maxHealth += 3;
		string path = Path.Combine(folder, "saved.xml");

		rules.Save(path);

		Assert.Equal(rules.ToXML(), new GameSettings().Load(path).ToXML());
	}

	[Theory]
	[InlineData("mapSize", "20", true)]
	[InlineData("mapSize", "21", false)]
	[InlineData("players", "1", false)]
	[InlineData("visionOffset", "-1", false)]
	[InlineData("friendlyFireMultiplier", "10.5", false)]
	[InlineData("gameName", "my.game", false)]
	public void AValueOutOfItsRangeOrADottedNameIsRefused(string field, string value, bool loads)
	{
		XmlDocument doc = Defaults();
		// A field the defaults file lacks gets a new element appended under the root.
		XmlElement element = doc.DocumentElement[field] ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement(field));
		element.InnerText = value;

		if (loads) Assert.Equal(SettingsConstants.MAX_MAP_SIZE, Load(doc.OuterXml).mapSize);
		else Assert.Throws<SettingLoadException>(() => Load(doc.OuterXml));
	}
}
