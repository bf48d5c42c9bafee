using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

// Protocol with the 3D editor (the other end: stubs/EditorHost/EditorServer.cs). UTF-8 text over
// TCP, one request per connection. The client sends one request line (for COMMANDS followed by n
// command lines); the editor answers one line, "OK" with values or "ERR" with a reason:
//   PING              -> OK
//   IMPORT <path>     -> OK <id> <id> ...   ids of the objects the file became
//   NAME <id> <name>  -> OK
//   COMMANDS <n>      -> OK                 n lines follow: "beginTool T", "selectAll", "completeTool R"

namespace DorveFenSA
{
    /// <summary>
    /// Remote control of the running 3D editor over TCP: one shared client, whose editor address
    /// is a setting that points at this machine by default.
    /// </summary>
    public class RemoteControlTCP
    {
        public static RemoteControlTCP Instance { get; } = new RemoteControlTCP();

        /// <summary>Host name of the editor.</summary>
        public string Host { get; set; } = "127.0.0.1";
        /// <summary>Port the editor listens on.</summary>
        public int Port { get; set; } = 7790;
        /// <summary>How long a send or an answer may take, in milliseconds.</summary>
        public int TimeoutMs { get; set; } = 10000;

        /// <summary>True when the editor answers; false, without throwing, when it cannot be reached.</summary>
        public bool TestConnection()
        {
            try { return IsOk(Send("PING")); }
            catch (Exception e) when (e is IOException || e is SocketException) { return false; }
        }

        /// <summary>
        /// Asks the editor to import the mesh file; on success <paramref name="importedIds"/> holds
        /// the new objects' ids. False when the editor refuses the file or cannot be reached.
        /// </summary>
        public bool ImportFile(string path, ref List<int> importedIds)
        {
            string reply;
            try { reply = Send("IMPORT " + Path.GetFullPath(path)); }
            catch (Exception e) when (e is IOException || e is SocketException) { return false; }
            if (!IsOk(reply))
                return false;
            importedIds = reply.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(int.Parse).ToList();
            return true;
        }

        /// <summary>Renames an object; throws when the editor refuses (e.g. an unknown id).</summary>
        public void SetObjectName(int objectId, string name)
        {
            Expect(Send("NAME " + objectId + " " + name));
        }

        /// <summary>Runs the recorded commands in order; throws when the editor refuses one.</summary>
        public void ExecuteCommands(StoredCommands cmds)
        {
            Expect(Send("COMMANDS " + cmds.Lines.Count, cmds.Lines));
        }

        static bool IsOk(string reply) => reply == "OK" || reply.StartsWith("OK ");

        static void Expect(string reply)
        {
            if (!IsOk(reply))
                throw new InvalidOperationException("The editor refused: " + reply);
        }

        string Send(string request, IEnumerable<string> body = null)
        {
            using (var client = new TcpClient())
            {
                client.SendTimeout = client.ReceiveTimeout = TimeoutMs;
                client.Connect(Host, Port);
                var stream = client.GetStream();
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
                writer.WriteLine(request);
                foreach (string line in body ?? Enumerable.Empty<string>())
                    writer.WriteLine(line);
                writer.Flush();
                return new StreamReader(stream, Encoding.UTF8).ReadLine()
                    ?? throw new IOException("The editor closed the connection without answering.");
            }
        }
    }
}
