using System;
using System.IO;
using System.Xml.Serialization;

public class BattleLogs : IBattleLog
{
  public EventLog eventLog;
  public EventLog debugLog;
  public EventLog networkingLog;
  public string folder;

  /// <summary>
  /// Deletes earlier logs before creating new ones; with wipeAllGames set, every game's folder
  /// under logsRoot goes.
  /// </summary>
  public static BattleLogs Create(string logsRoot, string gameName, bool debugEnabled, bool eventEnabled, bool networkingEnabled, bool wipeAllGames){
    var bLogs = new BattleLogs();//INSTANCE THAT WILL BE RETURNED AND INITIALIZED

    //STORES THE PATH TO THIS FOLDER
    bLogs.folder = logsRoot + Path.DirectorySeparatorChar.ToString()+gameName;

    //DELETES OLD LOG FOLDERS: ALL GAMES WHEN wipeAllGames IS SET, OTHERWISE ONLY THIS GAME'S FOLDER
    var rootFolder = wipeAllGames ? logsRoot : bLogs.folder;
    if (Directory.Exists(rootFolder))
    {
      Utility.DeleteDirectory(rootFolder);
    }

    Directory.CreateDirectory(bLogs.folder);

    //STORES INSTANCE OF LOGS FOR FILE NAMES
    bLogs.eventLog = new EventLog(bLogs.folder + Path.DirectorySeparatorChar.ToString() + "event.log");
    bLogs.debugLog = new EventLog(bLogs.folder + Path.DirectorySeparatorChar.ToString() + "debug.log");
    // Writing the debug log to the console still depends on enabled, which is set below.
    bLogs.debugLog.writeToConsole = true;//ALL MESSAGES WILL ALSO SHOW UP IN THE CONSOLE
    bLogs.networkingLog = new EventLog(bLogs.folder + Path.DirectorySeparatorChar.ToString() + "networking.log");

    //FOLDER THAT STORES GAME STATES
    Directory.CreateDirectory(bLogs.folder + Path.DirectorySeparatorChar.ToString() + "states");

    //THE LOGS WILL BE ENABLED OR DISABLED BASED ON THESE SETTINGS
    bLogs.networkingLog.enabled = networkingEnabled;
    bLogs.eventLog.enabled = eventEnabled;
    bLogs.debugLog.enabled = debugEnabled;

    return bLogs;
  }

  public void Debug(string message){
    debugLog.Log(message);
  }

  public void Event(string message){
      eventLog.Log(message);
  }

  public void SaveState(BattleSerializable state)
  {
    var statePath = folder + Path.DirectorySeparatorChar.ToString() + "states";
    // A state file is named by turn, for example turn 7 gives states/7.xml.
    var fileName = statePath + Path.DirectorySeparatorChar.ToString() + state.turnCounter.ToString() + ".xml";
    try
    {
      //it is possible more than 1 state has the same turn-count
      int key = 0;
      // A repeated turn number gets a suffix, for example a second save of turn 7 becomes "7
      // rollback 1.xml".
      while(File.Exists(fileName)){
        key+=1;
        fileName = statePath + Path.DirectorySeparatorChar.ToString() + state.turnCounter.ToString() + " rollback " + key.ToString() +".xml";
      }

      state.Save(fileName);
    }
    catch (Exception e)
    {
      try{
        Debug("unable to save game state to file first retry, PROBABLY A PROBLEM " + e.Message);
        // The retry writes next to the chosen name with ".retry" added, in case the first file was
        // left half-written.
        state.Save(fileName + ".retry");
      }
      catch(Exception e2){
        // A second failure is only logged, so a lost state never stops the battle.
        Debug("unable to save game state to file second retry, DEFINITELY A PROBLEM " + e2.Message);
      }
    }
  }
}
