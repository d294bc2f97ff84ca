using System.IO;
using UnityEngine;

namespace GameCommons.Unity {
	/// <summary>Where folders of custom content live, beside the game.</summary>
	public static class UnityContentFolders {
		/// <summary>
		/// The folder of this name: under editorAbove in the editor (the folder holding the project),
		/// else beside the game's executable. Application.dataPath is taken as the folder holding the
		/// executable, which it is in the engine stand-in (stubs/).
		/// </summary>
		public static string Root(string folder, string editorAbove) {
			if (Application.isEditor) return Path.Combine(editorAbove, folder);
			return Path.Combine(Application.dataPath, folder);
		}
	}
}
