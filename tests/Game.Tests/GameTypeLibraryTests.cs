/*
 * Exercises GameTypeLibrary over the folder the base class provides as root. Rules packages there,
 * as loose folders or .saltrules zips, are listed and looked up by hash, and packages added with
 * saving go under Download. Unreadable files show up in Items with their problem but never in All.
 * Packages are compared through Hash, and Content lays a package's files over the base content.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

/// <summary>The custom rules library (Custom/ and Custom/Download/) in a fresh folder per test.</summary>
public class GameTypeLibraryTests : LibraryFolder
{
	/// <summary>
	/// Builds a package with one file and an empty description and author, used only to compute the
	/// hash the library is expected to report.
	/// </summary>
	static GameTypePackage Package(string name, string path, string lua)
	{
		return new GameTypePackage(name, "", "", new Dictionary<string, string> { { path, lua } });
	}

	static void Zip(string file, Dictionary<string, string> entries)
	{
		using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
			foreach (var entry in entries)
				using (var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open())) writer.Write(entry.Value);
	}

	const string LUA = "return { key = \"GLASS\" }\n";

	[Fact]
	public void RulesFolderAndArchiveInCustomAreListedAndFoundByHash()
	{
		string folder = Path.Combine(root, "Loose");
		Directory.CreateDirectory(Path.Combine(folder, "abilities"));
		File.WriteAllText(Path.Combine(folder, "info.txt"), "name: Folder Rules\r\nauthor: me\r\n");
		File.WriteAllText(Path.Combine(folder, "abilities", "glass.lua"), LUA);
		// A zip made by hand, as 7-Zip would: upper-case manifest name, Windows separators and line ends.
		Zip(Path.Combine(root, "zipped.saltrules"), new Dictionary<string, string> {
			{ "INFO.TXT", "name: Zipped Rules\r\ndescription: a: b\r\n" },
			{ "Abilities\\Glass.lua", LUA.Replace("\n", "\r\n") } });

		// Both expected hashes use lower-case forward-slash paths, LF line ends and no description
		// or author. The library must therefore normalise the zip's entry names and text, and must
		// leave those manifest fields out of the hash.
		string folderHash = Package("Folder Rules", "abilities/glass.lua", LUA).Hash();
		string zipHash = Package("Zipped Rules", "abilities/glass.lua", LUA).Hash();

		var all = GameTypeLibrary.All();
		Assert.Equal(new[] { folderHash, zipHash }.OrderBy(h => h), all.Select(p => p.Key).OrderBy(h => h));
		Assert.Equal("Folder Rules", GameTypeLibrary.Find(folderHash).name);
		GameTypePackage zipped = GameTypeLibrary.Find(zipHash);
		// The manifest line is split at its first colon only.
		Assert.Equal("a: b", zipped.description);
		Assert.Equal(LUA, zipped.Files()["abilities/glass.lua"]);
		Assert.False(GameTypeLibrary.IsDownloaded(zipHash));
	}

	[Fact]
	public void AddWithSaveKeepsThePackageUnderDownloadAndItReadsBackTheSame()
	{
		var package = new GameTypePackage("Glass Cannons", "hits twice\nname: Other", "me",
			new Dictionary<string, string> { { "abilities/glass.lua", LUA } });

		string hash = GameTypeLibrary.Add(package, true);

		Assert.True(File.Exists(Path.Combine(root, "Download", "Glass Cannons.saltrules")));
		GameTypeLibrary.Clear(); // forget the copy in memory: what follows is read from disk
		GameTypePackage read = GameTypeLibrary.Find(hash);
		Assert.NotNull(read);
		Assert.Equal(hash, read.Hash());
		// The newline became a space, so the second line could not be read back as another name
		// field.
		Assert.Equal("hits twice name: Other", read.description);
		Assert.True(GameTypeLibrary.IsDownloaded(hash));
	}

	[Fact]
	public void UnreadableFilesAreListedAsBrokenWithTheirProblem()
	{
		File.WriteAllText(Path.Combine(root, "text.saltrules"), "not a zip at all");
		// 8 MiB and one byte is 8,388,609 bytes, reported as 8,193 KB, so the size is rounded up
		// to whole KB. Since it is the only problem reported, the size is checked before the
		// contents.
		using (var big = File.Create(Path.Combine(root, "big.saltrules"))) big.SetLength(8L * 1024 * 1024 + 1);
		// No name in the manifest and none in the file name to fall back on.
		Zip(Path.Combine(root, ".saltrules"), new Dictionary<string, string> {
			{ "info.txt", "author: me\n" }, { "abilities/glass.lua", LUA } });

		var items = GameTypeLibrary.Items().ToDictionary(i => Path.GetFileName(i.Path));

		Assert.All(items.Values, i => Assert.False(i.Usable));
		Assert.Contains("isn't a zip archive", items["text.saltrules"].Problems.Single());
		Assert.Equal("it is 8,193 KB, over the 8,192 KB limit", items["big.saltrules"].Problems.Single());
		Assert.StartsWith("custom rules need a name", items[".saltrules"].Problems.Single());
		// Broken files appear in Items but never in All.
		Assert.Empty(GameTypeLibrary.All());
	}

	[Fact]
	public void ValidateReportsTheErrorOfAScript()
	{
		Assert.Empty(Package("Fine", "abilities/glass.lua", LUA).Validate());

		// The script has no closing brace, so it cannot compile.
		var problems = Package("Faulty", "abilities/glass.lua", "return { key = \"GLASS\"").Validate();

		Assert.Contains(problems, p => p.Contains("abilities/glass.lua"));
	}

	[Fact]
	public void ContentOfAHashLaysThePackageOverTheBaseContent()
	{
		ContentSource base_ = ContentSource.Base;
		string replaced = base_.Paths.First(p => p.StartsWith("abilities/"));
		// The replacement keeps the key derived from its path, so it stands in for the base script
		// instead of adding another.
		var package = new GameTypePackage("Overlay", "", "", new Dictionary<string, string> {
			{ replaced, "return { key = \"" + RulesContent.KeyFromPath(replaced) + "\" }\n" },
			{ "abilities/glass.lua", LUA } });
		string hash = GameTypeLibrary.Add(package, false);

		RulesContent content = GameTypeLibrary.Content(hash);

		// The replaced path adds nothing to the base count, and glass.lua adds one.
		Assert.Equal(base_.Count + 1, content.Source.Count);
		Assert.Equal(package.Files()[replaced], content.Source.ReadText(replaced));
		Assert.NotNull(content.Find(RulesContent.ABILITY, "GLASS"));
		// An empty hash gives the shared base content itself.
		Assert.Same(RulesContent.Base, GameTypeLibrary.Content(""));
		Assert.Null(GameTypeLibrary.Content(new string('0', 64)));
	}
}
