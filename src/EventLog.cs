using System;
using System.IO;

/// <summary>
/// A log file. Nothing is written until enabled is set; each message becomes one line appended to
/// the file, and with writeToConsole also goes to the console.
/// </summary>
public class EventLog {

	public string filePath;
	public bool enabled;
	public bool writeToConsole;

	public EventLog(string filePath) {
		this.filePath = filePath;
	}

	public void Log(string message) {
		if (!enabled)
			return;
		File.AppendAllText(filePath, message + Environment.NewLine);
		if (writeToConsole)
			Console.WriteLine(message);
	}
}
