// A plain stand-in for the Unity engine types the battle core uses, outside the engine: only these
// types and only the members src/ calls, with Unity's behaviour for them.
using System;
using System.IO;

namespace UnityEngine {

	public struct Vector3 {

		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) {
			return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3 operator -(Vector3 a, Vector3 b) {
			return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static Vector3 operator *(Vector3 a, float d) {
			return new Vector3(a.x * d, a.y * d, a.z * d);
		}

		/// <summary>
		/// t is clamped to 0..1, so the result never leaves the segment from a to b.
		/// </summary>
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) {
			return LerpUnclamped(a, b, Mathf.Clamp01(t));
		}

		/// <summary>
		/// t is taken as it stands: above 1 extrapolates beyond b, below 0 behind a.
		/// </summary>
		public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) {
			return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}
	}

	public struct Vector2 {

		public float x;
		public float y;

		public Vector2(float x, float y) {
			this.x = x;
			this.y = y;
		}

		public static Vector2 operator *(Vector2 a, float d) {
			return new Vector2(a.x * d, a.y * d);
		}

		/// <summary>
		/// Scales this vector to length 1 in place; a vector shorter than 1e-5 becomes zero.
		/// </summary>
		public void Normalize() {
			float magnitude = (float)Math.Sqrt(x * x + y * y);
			if (magnitude > 1E-05f) {
				x /= magnitude;
				y /= magnitude;
			} else {
				x = 0;
				y = 0;
			}
		}
	}

	public struct Color {

		public float r;
		public float g;
		public float b;

		public Color(float r, float g, float b) {
			this.r = r;
			this.g = g;
			this.b = b;
		}

		/// <summary>
		/// t is clamped to 0..1.
		/// </summary>
		public static Color Lerp(Color a, Color b, float t) {
			t = Mathf.Clamp01(t);
			return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t);
		}
	}

	public static class Mathf {

		public static int Abs(int value) {
			return Math.Abs(value);
		}

		public static float Abs(float f) {
			return Math.Abs(f);
		}

		/// <summary>
		/// Halves round to the even neighbour: 2.5 gives 2, 3.5 gives 4.
		/// </summary>
		public static int RoundToInt(float f) {
			return (int)Math.Round(f, MidpointRounding.ToEven);
		}

		internal static float Clamp01(float value) {
			return value < 0f ? 0f : value > 1f ? 1f : value;
		}
	}

	/// <summary>
	/// Writes to the console: messages and warnings to standard output, exceptions to standard error.
	/// </summary>
	public static class Debug {

		public static void Log(object message) {
			Console.WriteLine(message);
		}

		public static void LogWarning(object message) {
			Console.WriteLine("Warning: " + message);
		}

		public static void LogException(Exception exception) {
			Console.Error.WriteLine(exception);
		}
	}

	public static class Application {

		/// <summary>
		/// The game never runs inside the editor here.
		/// </summary>
		public static bool isEditor {
			get { return false; }
		}

		/// <summary>
		/// The running program's folder, without a trailing separator.
		/// </summary>
		public static string dataPath {
			get { return Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory); }
		}

		/// <summary>
		/// The StreamingAssets folder beside the running program.
		/// </summary>
		public static string streamingAssetsPath {
			get { return Path.Combine(dataPath, "StreamingAssets"); }
		}
	}

	public static class Resources {

		private static readonly string[] EXTENSIONS = { ".xml", ".txt", "" };

		/// <summary>
		/// Reads the text file at path (without extension) under the Resources folder beside the
		/// running program; null when there is none.
		/// </summary>
		public static Object Load(string path) {
			string basePath = Path.Combine(AppContext.BaseDirectory, "Resources", path);
			foreach (string extension in EXTENSIONS) {
				if (File.Exists(basePath + extension))
					return new TextAsset(File.ReadAllText(basePath + extension));
			}
			return null;
		}
	}

	public class Object {
	}

	public class TextAsset : Object {

		private readonly string content;

		public TextAsset(string text) {
			content = text;
		}

		public string text {
			get { return content; }
		}
	}
}
