// Stand-in for the Discord desktop client: listens on the pipe <prefix>0, answers the handshake
// (op 0) with READY and each SET_ACTIVITY (op 1) with its reply, and prints what it receives.
// Frames: op and body length as little-endian ints, then UTF-8 JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace Discord
{
    internal static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static void Main(string[] args)
        {
            string pipeName = (args.Length > 0 ? args[0] : "discord-ipc-") + "0";
            Console.WriteLine("listening on " + pipeName);
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    try { Serve(pipe); }
                    catch (IOException error) { Console.WriteLine("lost: " + error.Message); }
                    Console.WriteLine("disconnected");
                }
            }
        }

        static void Serve(Stream pipe)
        {
            while (true)
            {
                byte[] head = Fill(pipe, 8);
                if (head == null) return;
                int op = BitConverter.ToInt32(head, 0);
                byte[] body = Fill(pipe, BitConverter.ToInt32(head, 4));
                if (body == null) return;
                var word = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                if (op == 0)
                {
                    // Any client_id is accepted here, and READY carries only v and a username,
                    // while the Discord client rejects an unknown client id and also sends a
                    // config and the user's id in READY.
                    Console.WriteLine("handshake: " + word["client_id"]);
                    Write(pipe, 1, new Dictionary<string, object>
                    {
                        { "cmd", "DISPATCH" }, { "evt", "READY" },
                        { "data", new Dictionary<string, object> { { "v", 1 }, { "user", new Dictionary<string, object> { { "username", "stand-in" } } } } },
                    });
                }
                else if (op == 1)
                {
                    var arguments = word["args"] as Dictionary<string, object>;
                    object activity = arguments == null ? null : arguments["activity"];
                    Console.WriteLine(word["cmd"] + ": " + Json.Serialize(activity));
                    Write(pipe, 1, new Dictionary<string, object>
                    {
                        { "cmd", word["cmd"] }, { "evt", null }, { "data", activity }, { "nonce", word["nonce"] },
                    });
                }
                else if (op == 3)
                {
                    Write(pipe, 4, word);
                }
                else if (op == 2)
                {
                    return;
                }
            }
        }

        static void Write(Stream pipe, int op, object word)
        {
            byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(word));
            pipe.Write(BitConverter.GetBytes(op), 0, 4);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
            pipe.Flush();
        }

        // Null when the other end has closed.
        static byte[] Fill(Stream pipe, int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count;)
            {
                int n = pipe.Read(bytes, i, count - i);
                if (n <= 0) return null;
                i += n;
            }
            return bytes;
        }
    }
}
