using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameCommons.CustomContent {
	/// <summary>Where a shelf item lies: in the shelf's own folder, or in its Download/ subfolder.</summary>
	public enum ShelfOrigin {
		Own,
		Download
	}

	/// <summary>What a shelf's reader makes of one file or folder. A reader returns null for something that is not an item at all.</summary>
	public sealed class ShelfRead<T> {
		public T Data { get; set; }
		/// <summary>The item's name; when null the file or folder name is used.</summary>
		public string Name { get; set; }
		/// <summary>Zero unless the item can be found by hash.</summary>
		public Hash32 Hash { get; set; }
		/// <summary>Why the item can't be used; empty when it can.</summary>
		public List<string> Problems { get; } = new List<string>();
	}

	/// <summary>One file or folder on a shelf, as its reader read it.</summary>
	public sealed class ShelfItem<T> {
		internal ShelfItem(string name, string path, ShelfOrigin origin, ShelfRead<T> read) {
			Name = name;
			Path = path;
			Origin = origin;
			Hash = read.Hash;
			Data = read.Data;
			Problems = read.Problems.AsReadOnly();
		}

		public string Name { get; }
		/// <summary>The file's or folder's full path.</summary>
		public string Path { get; }
		public ShelfOrigin Origin { get; }
		public Hash32 Hash { get; }
		public T Data { get; }
		public IReadOnlyList<string> Problems { get; }
		/// <summary>No problems and a hash: it can be found and used.</summary>
		public bool Usable { get { return Problems.Count == 0 && !Hash.IsZero; } }
	}

	/// <summary>
	/// The items kept in a folder (own) and its Download/ subfolder (what came from others): each
	/// file with the extension, and each subfolder when the shelf takes folders, read through the
	/// reader. Subfolders of the own folder named as excluded (and Download/) are not items. Read
	/// the first time anything is asked, and again on Rescan.
	/// </summary>
	public sealed class ContentShelf<T> {
		private const string DOWNLOAD = "Download";
		private const string FALLBACK_NAME = "download";

		private readonly string extension;
		private readonly Func<string, bool, ShelfRead<T>> read;
		private readonly bool readFolders;
		private readonly HashSet<string> excluded;
		// Own items then downloads, each by file name; replaced whole, never changed, so a list
		// handed out stays as it was. Null until the first scan.
		private IReadOnlyList<ShelfItem<T>> items;

		/// <param name="read">Called with an entry's full path and whether it is a folder; null means not an item. What it throws becomes a broken item.</param>
		public ContentShelf(string ownFolder, string extension, Func<string, bool, ShelfRead<T>> read, bool readFolders, IEnumerable<string> excluded) {
			OwnFolder = ownFolder;
			DownloadFolder = Path.Combine(ownFolder, DOWNLOAD);
			this.extension = extension;
			this.read = read;
			this.readFolders = readFolders;
			this.excluded = new HashSet<string>(excluded, StringComparer.OrdinalIgnoreCase) { DOWNLOAD };
		}

		/// <summary>The folder given, exactly as given.</summary>
		public string OwnFolder { get; }
		public string DownloadFolder { get; }

		/// <summary>Every item, usable or broken: own ones then downloads, each sorted by file name.</summary>
		public IReadOnlyList<ShelfItem<T>> All {
			get {
				if (items == null) Rescan();
				return items;
			}
		}

		/// <summary>Reads both folders afresh; a missing folder holds nothing.</summary>
		public void Rescan() {
			var found = new List<ShelfItem<T>>();
			Scan(OwnFolder, ShelfOrigin.Own, excluded, found);
			Scan(DownloadFolder, ShelfOrigin.Download, null, found);
			items = Sorted(found);
		}

		/// <summary>The first usable item with this hash, own before downloaded; null when there is none.</summary>
		public ShelfItem<T> Find(Hash32 hash) {
			return All.FirstOrDefault(item => item.Usable && item.Hash == hash);
		}

		/// <summary>Makes the own and download folders when missing; true when both are there.</summary>
		public bool EnsureFolders() {
			Directory.CreateDirectory(OwnFolder);
			Directory.CreateDirectory(DownloadFolder);
			return Directory.Exists(OwnFolder) && Directory.Exists(DownloadFolder);
		}

		/// <summary>
		/// Writes bytes sent by someone else into the download folder, whole or not at all, under a
		/// safe file name made from the name (a file of that name is replaced), and reads it back into
		/// the shelf; the item, or null when the reader says it is not one.
		/// </summary>
		public ShelfItem<T> SaveDownload(string name, byte[] bytes) {
			IReadOnlyList<ShelfItem<T>> before = All;
			Directory.CreateDirectory(DownloadFolder);
			string path = Path.Combine(DownloadFolder, SafeFiles.FileNameFor(name, extension, FALLBACK_NAME));
			SafeFiles.WriteAtomic(path, bytes);
			ShelfItem<T> item = ReadItem(path, false, ShelfOrigin.Download);
			List<ShelfItem<T>> after = before.Where(old => old.Path != path).ToList();
			if (item != null) after.Add(item);
			items = Sorted(after);
			return item;
		}

		private void Scan(string folder, ShelfOrigin origin, HashSet<string> skip, List<ShelfItem<T>> found) {
			if (!Directory.Exists(folder)) return;
			foreach (string file in Directory.GetFiles(folder)) {
				if (!file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) continue;
				ShelfItem<T> item = ReadItem(file, false, origin);
				if (item != null) found.Add(item);
			}
			if (!readFolders) return;
			foreach (string sub in Directory.GetDirectories(folder)) {
				if (skip != null && skip.Contains(Path.GetFileName(sub))) continue;
				ShelfItem<T> item = ReadItem(sub, true, origin);
				if (item != null) found.Add(item);
			}
		}

		private ShelfItem<T> ReadItem(string path, bool isFolder, ShelfOrigin origin) {
			ShelfRead<T> result;
			try {
				result = read(path, isFolder);
				if (result == null) return null;
			} catch (Exception e) {
				result = new ShelfRead<T>();
				result.Problems.Add("it can't be read: " + e.Message);
			}
			string name = result.Name ?? (isFolder ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path));
			return new ShelfItem<T>(name, path, origin, result);
		}

		private static IReadOnlyList<ShelfItem<T>> Sorted(IEnumerable<ShelfItem<T>> found) {
			return found.OrderBy(item => item.Origin)
				.ThenBy(item => Path.GetFileName(item.Path), StringComparer.OrdinalIgnoreCase)
				.ThenBy(item => Path.GetFileName(item.Path), StringComparer.Ordinal)
				.ToList().AsReadOnly();
		}
	}
}
