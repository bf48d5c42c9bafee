// Stand-in for the 3D editor that DorveFenSA.RemoteControlTCP drives: a small TCP server on this
// machine keeping a scene of objects imported from OBJ files, a selection, a parts list and the
// active tool. It prints each request and the scene after it.
//
// Protocol (the same as at the top of 001_ClipperG4Offset/src/DorveFenSA/RemoteControlTCP.cs):
// UTF-8 text, one request per connection; the client sends one request line (for COMMANDS followed
// by n command lines), the server answers one line, "OK" with values or "ERR" with a reason:
//   PING              -> OK
//   IMPORT <path>     -> OK <id>            reads the OBJ file, adds one object
//   NAME <id> <name>  -> OK                 renames the object
//   COMMANDS <n>      -> OK                 runs n lines in order, stopping at the first failure:
//     beginTool select    the select tool becomes active
//     selectAll           (select tool only) selects every object
//     beginTool makePart  copies the selected objects into the parts list
//     beginTool discard   removes the selected objects
//     completeTool accept completes the active tool
using System.Net;
using System.Net.Sockets;

namespace EditorHost;

public record SceneObject(int Id, string Name, int Vertices, int Faces);

public class EditorServer : IDisposable
{
    readonly TcpListener listener;
    int nextId = 1;

    public List<SceneObject> Objects { get; } = new();
    public List<SceneObject> Parts { get; } = new();
    public HashSet<int> Selection { get; } = new();
    public string? Tool { get; private set; }

    /// <summary>Listens on 127.0.0.1 at <paramref name="port"/> (0: any free port, see <see cref="Port"/>).</summary>
    public EditorServer(int port) { listener = new TcpListener(IPAddress.Loopback, port); }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Starts serving requests, one after the other, on a background thread.</summary>
    public void Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() => listener.Stop();

    void Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 5000;
                    var reader = new StreamReader(client.GetStream());
                    string request = reader.ReadLine() ?? "";
                    Console.WriteLine("> " + request);
                    string answer;
                    lock (this) answer = Handle(request, reader);
                    Console.WriteLine("< " + answer + "\n" + Describe());
                    new StreamWriter(client.GetStream()) { AutoFlush = true }.Write(answer + "\n");
                }
                catch (IOException e) { Console.WriteLine("! " + e.Message); }
            }
        }
    }

    string Handle(string request, TextReader body)
    {
        string[] parts = request.Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "PING":
                return "OK";
            case "IMPORT":
                return Import(arg);
            case "NAME":
                string[] idName = arg.Split(' ', 2);
                int index = int.TryParse(idName[0], out int id) ? Objects.FindIndex(o => o.Id == id) : -1;
                if (index < 0)
                    return "ERR unknown object " + idName[0];
                Objects[index] = Objects[index] with { Name = idName.Length > 1 ? idName[1] : "" };
                return "OK";
            case "COMMANDS":
                var commands = new List<string>();
                for (int i = 0, n = int.Parse(arg); i < n; i++)
                    commands.Add(body.ReadLine() ?? throw new IOException("command list cut short"));
                foreach (string command in commands)
                {
                    Console.WriteLine("  " + command);
                    string? error = Run(command);
                    if (error != null)
                        return "ERR " + command + ": " + error;
                }
                return "OK";
            default:
                return "ERR unknown request";
        }
    }

    string Import(string path)
    {
        if (!File.Exists(path))
            return "ERR no such file " + path;
        int vertices = 0, faces = 0;
        foreach (string line in File.ReadLines(path))
        {
            string[] tokens = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) continue;
            if (tokens[0] == "v") vertices++;
            else if (tokens[0] == "f") faces++;
        }
        if (faces == 0)
            return "ERR no mesh in " + path;
        var obj = new SceneObject(nextId++, Path.GetFileNameWithoutExtension(path), vertices, faces);
        Objects.Add(obj);
        return "OK " + obj.Id;
    }

    /// <summary>Runs one command; returns null on success, else the reason it failed.</summary>
    string? Run(string command)
    {
        switch (command)
        {
            case "beginTool select":
                break;
            case "selectAll":
                if (Tool != "select")
                    return "needs the select tool";
                Selection.UnionWith(Objects.Select(o => o.Id));
                return null;
            case "beginTool makePart":
                Parts.AddRange(Objects.Where(o => Selection.Contains(o.Id)));
                break;
            case "beginTool discard":
                Objects.RemoveAll(o => Selection.Contains(o.Id));
                Selection.Clear();
                break;
            case "completeTool accept":
                if (Tool == null)
                    return "no active tool";
                Tool = null;
                return null;
            default:
                return "unknown command";
        }
        Tool = command.Substring("beginTool ".Length);
        return null;
    }

    string Describe() =>
        "  objects: " + string.Join(", ", Objects.Select(o => $"#{o.Id} '{o.Name}' {o.Vertices}v {o.Faces}f"))
        + "\n  selected: " + string.Join(", ", Selection)
        + "\n  parts: " + string.Join(", ", Parts.Select(o => $"#{o.Id} '{o.Name}'"))
        + "\n  tool: " + (Tool ?? "none");
}
