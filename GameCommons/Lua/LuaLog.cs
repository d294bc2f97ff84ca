using System.Collections.Generic;

namespace GameCommons.Lua {
	/// <summary>Where the Lua side reports script errors.</summary>
	public interface ILuaLog {
		void Error(string message);
	}

	/// <summary>A log that keeps every message, in order, for whoever checks the scripts afterwards.</summary>
	public sealed class CollectingLuaLog : ILuaLog {
		public readonly List<string> Messages = new List<string>();

		public void Error(string message) {
			Messages.Add(message);
		}
	}
}
