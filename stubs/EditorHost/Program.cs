// Starts the stand-in for the 3D editor (see EditorServer.cs): dotnet run --project stubs/EditorHost -- PORT
namespace EditorHost;

static class Program
{
    static void Main(string[] args)
    {
        var server = new EditorServer(args.Length > 0 ? int.Parse(args[0]) : 7790);
        server.Start();
        Console.WriteLine($"Editor stand-in listening on 127.0.0.1:{server.Port} (Ctrl+C stops it).");
        Thread.Sleep(Timeout.Infinite);
    }
}
