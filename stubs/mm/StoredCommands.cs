// Stand-in for the 3D editor's scripting type StoredCommands (global namespace): the members
// MiniLabel calls record the commands in order, and RemoteControlTCP reads them back as text lines.
using System.Collections.Generic;

/// <summary>A list of editor commands, recorded in order and run later as one batch.</summary>
public class StoredCommands
{
    readonly List<string> lines = new List<string>();

    /// <summary>The recorded commands, one text line each: "beginTool NAME", "selectAll" or
    /// "completeTool RESULT".</summary>
    public IReadOnlyList<string> Lines => lines;

    public void AppendBeginToolCommand(string toolName) { lines.Add("beginTool " + toolName); }
    public void AppendSelectCommand_All() { lines.Add("selectAll"); }
    public void AppendCompleteToolCommand(string command) { lines.Add("completeTool " + command); }
}
