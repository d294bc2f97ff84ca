using System;
using System.IO;

/// <summary>A fresh temp folder path for each test, deleted afterwards if the test made it.</summary>
public abstract class TempFolder : IDisposable
{
	protected readonly string root = Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N"));

	public virtual void Dispose()
	{
		if (Directory.Exists(root)) Directory.Delete(root, true);
	}
}

/// <summary>For each test a fresh folder as the custom content root (GameTypeLibrary.RootOverride, read
/// from disk); afterwards the statics are put back, the libraries cleared and the folder deleted.</summary>
public abstract class LibraryFolder : TempFolder
{
	readonly string savedRoot = GameTypeLibrary.RootOverride;
	readonly bool savedUseDisk = GameTypeLibrary.UseDisk;

	protected LibraryFolder()
	{
		Directory.CreateDirectory(root);
		GameTypeLibrary.RootOverride = root;
		GameTypeLibrary.UseDisk = true;
		GameTypeLibrary.Clear();
	}

	public override void Dispose()
	{
		GameTypeLibrary.RootOverride = savedRoot;
		GameTypeLibrary.UseDisk = savedUseDisk;
		GameTypeLibrary.Clear();
		MapLibrary.Clear();
		base.Dispose();
	}
}
