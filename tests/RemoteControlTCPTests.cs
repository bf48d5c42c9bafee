using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DorveFenSA;
using EditorHost;
using Xunit;

// RemoteControlTCP against the editor stand-in, hosted in-process on a free port so the test can
// look at its scene. Both tests set the shared Instance's port, so they stay in one class (run one
// after the other).
public class RemoteControlTCPTests
{
    [Fact]
    public void TestConnection_IsFalse_WhenNothingListens()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        RemoteControlTCP.Instance.Port = port;
        Assert.False(RemoteControlTCP.Instance.TestConnection());
    }

    [Fact]
    public void MiniLabelHandOver_ImportsRenamesAndRunsCommands()
    {
        using var editor = new EditorServer(0);
        editor.Start();
        var rc = RemoteControlTCP.Instance;
        rc.Port = editor.Port;
        Assert.True(rc.TestConnection());

        string file = Path.Combine(Path.GetTempPath(), $"label_{Guid.NewGuid():N}.obj");
        File.WriteAllText(file, "v 0 0 0\nv 1 0 0\nv 0 1 0\nv 0 0 1\nf 1 3 2\nf 1 2 4\nf 2 3 4\nf 1 4 3\n");
        var ids = new List<int>();
        try { Assert.True(rc.ImportFile(file, ref ids)); }
        finally { File.Delete(file); }
        int id = Assert.Single(ids);

        rc.SetObjectName(id, "TextLabel_Engraved");
        var label = new SceneObject(id, "TextLabel_Engraved", 4, 4);
        Assert.Equal(new[] { label }, editor.Objects);

        // MiniLabel's sequence: the label becomes a part, then every object is discarded.
        var cmds = new StoredCommands();
        cmds.AppendBeginToolCommand("select");
        cmds.AppendSelectCommand_All();
        cmds.AppendBeginToolCommand("makePart");
        cmds.AppendBeginToolCommand("select");
        cmds.AppendSelectCommand_All();
        cmds.AppendBeginToolCommand("discard");
        cmds.AppendCompleteToolCommand("accept");
        rc.ExecuteCommands(cmds);
        Assert.Empty(editor.Objects);
        Assert.Equal(new[] { label }, editor.Parts);
        Assert.Null(editor.Tool);

        // Failures: a missing file is not imported, an unknown id is refused.
        Assert.False(rc.ImportFile(file, ref ids));
        Assert.Throws<InvalidOperationException>(() => rc.SetObjectName(id, "gone"));
    }
}
