/*
 * Checks MapLibrary. Packaged maps are listed and found by the hash of what they load, and
 * received maps are kept once under the Download folder. Maps with tiles beyond the size or height
 * limits are refused everywhere, and a saved map reads back with the same bytes. Custom maps go
 * into the fresh folder the base class provides.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The maps: packaged ones (StreamingAssets/Maps beside the program) and Custom/Maps/ in a fresh folder per test.</summary>
public class MapLibraryTests : LibraryFolder
{
	/// <summary>
	/// Each tile is an x, z, height triple, and all tiles share one colour.
	/// </summary>
	static HexCellDataList Map(string name, params int[][] tiles)
	{
		var map = new HexCellDataList(tiles.Select(t => new HexCellData {
			coordinates = new HexCoordinates(t[0], t[1], t[2]), red = 17, green = 83, blue = 5 }).ToList());
		map.mapName = name;
		return map;
	}

	static MapLibrary.Entry Arena() { return MapLibrary.All().Single(m => m.Name == "arena"); }

	[Fact]
	public void PackagedMapIsListedAndFoundByTheHashOfWhatItLoads()
	{
		MapLibrary.Entry arena = Arena();

		Assert.True(arena.BuiltIn && arena.Usable);
		Assert.Equal(MapLibrary.Hash(arena.Load()), arena.Hash);
		Assert.Same(arena, MapLibrary.Find(arena.Hash));
		Assert.True(MapLibrary.IsKnown(arena.Hash));
	}

	[Fact]
	public void KeepReceivedKeepsANewMapUnderDownloadOnce()
	{
		HexCellDataList received = Map("Sent Map", new[] { 0, 0, 0 }, new[] { 1, -1, 2 });

		string hash = MapLibrary.KeepReceived(received);
		// Keeping the same map again, or a packaged one, writes no file and returns its existing
		// hash.
		Assert.Equal(hash, MapLibrary.KeepReceived(received));
		Assert.Equal(MapLibrary.Hash(Arena().Load()), MapLibrary.KeepReceived(Arena().Load()));

		string[] kept = Directory.GetFiles(MapLibrary.DownloadFolder);
		// The kept file is named after the map's name.
		Assert.Equal(new[] { Path.Combine(MapLibrary.DownloadFolder, "Sent Map.bfmap") }, kept);
		// After Clear the entry is read back from the Download folder on disk.
		MapLibrary.Clear();
		MapLibrary.Entry found = MapLibrary.Find(hash);
		Assert.True(found.Downloaded && found.Usable);
		Assert.Equal("Sent Map", found.Name);
	}

	[Theory]
	[InlineData(40, -40, 10, true)]
	[InlineData(41, 0, 0, false)]
	[InlineData(0, -41, 0, false)]
	[InlineData(0, 0, 11, false)]
	public void AMapWithATileTooFarOrTooHighIsRefused(int x, int z, int height, bool usable)
	{
		// By the test data, the limit is 40 tiles out on x or z and a height of 10.
		HexCellDataList map = Map("edge", new[] { 0, 0, 0 }, new[] { x, z, height });
		Directory.CreateDirectory(MapLibrary.Folder);
		File.WriteAllBytes(MapLibrary.OwnPathFor("edge"), MapLibrary.Bytes(map));

		MapLibrary.Entry entry = MapLibrary.All().Single(m => m.Name == "edge");

		Assert.Equal(usable, entry.Usable);
		if (usable) return;
		Assert.StartsWith("it has tiles further out than the largest map", entry.Problems.Single());
		Assert.Throws<SettingLoadException>(() => entry.Load());
		// KeepReceived refuses the map too, so nothing is saved under Download.
		MapLibrary.KeepReceived(map);
		Assert.Empty(Directory.GetFiles(MapLibrary.DownloadFolder));
	}

	[Fact]
	public void SaveThenLoadGivesTheSameTiles()
	{
		HexCellDataList map = Map("old name", new[] { -3, 2, 0 }, new[] { 0, 0, 4 }, new[] { 5, -5, -1 });
		map.hexCellDataList[1].red = 100;
		string path = Path.Combine(root, "saved.bfmap");

		map.Save(path);
		HexCellDataList loaded = new HexCellDataList().Load(path);

		// The name comes from the file name, not from the name the map held.
		Assert.Equal("saved", loaded.mapName);
		map.mapName = "saved";
		Assert.Equal(MapLibrary.Bytes(map), MapLibrary.Bytes(loaded));
	}
}
