/*
 * Checks the Discord presence client against a pipe server that the test plays itself, and checks
 * the resolver for embedded libraries. The presence test reads and writes frames of op and length
 * as BitConverter ints followed by UTF-8 JSON, answering each frame the way the Discord client
 * would. It follows one connection from the handshake through two cards to the close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using Xunit;

namespace Ralvalio.Tests
{
    public class PresenceTests
    {
        /// <summary>
        /// Returns op -1 with no text when the pipe ends before a full 8-byte head, which is how
        /// the test sees the other side close.
        /// </summary>
        static KeyValuePair<int, string> Read(Stream pipe)
        {
            var head = new byte[8];
            for (int i = 0; i < 8;) { int n = pipe.Read(head, i, 8 - i); if (n <= 0) return new KeyValuePair<int, string>(-1, null); i += n; }
            var body = new byte[BitConverter.ToInt32(head, 4)];
            for (int i = 0; i < body.Length;) i += pipe.Read(body, i, body.Length - i);
            return new KeyValuePair<int, string>(BitConverter.ToInt32(head, 0), Encoding.UTF8.GetString(body));
        }

        static void Write(Stream pipe, int op, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            pipe.Write(BitConverter.GetBytes(op), 0, 4);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
            pipe.Flush();
        }

        /// <summary>
        /// The card shape DiscordPresence.Set takes here: the app id, which comes back as client_id
        /// in the handshake, and an activity whose state is the text the test looks for.
        /// </summary>
        static Dictionary<string, object> Card(string state)
        {
            return new Dictionary<string, object>
            {
                { "app", "123456789012345678" }, { "activity", new Dictionary<string, object> { { "state", state } } }
            };
        }

        [Fact]
        public void TheNewestCardIsSentOverThePipeAndClearingTheLastEmptiesIt()
        {
            // A unique prefix keeps the client away from any real Discord pipe and from other
            // runs; the server below listens on that prefix plus 0, the only index this test
            // serves.
            DiscordPresence.PipeName = "ralvalio-test-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "-";
            using (var pipe = new NamedPipeServerStream(DiscordPresence.PipeName + "0", PipeDirection.InOut, 1))
            {
                object first = new object(), second = new object();
                // Set comes before WaitForConnection because the client connects on its own once
                // it holds a card, and the server already exists to accept it.
                DiscordPresence.Set(first, Card("first"));
                pipe.WaitForConnection();
                var handshake = Read(pipe);
                Assert.Equal(0, handshake.Key);
                Assert.Contains("\"client_id\":\"123456789012345678\"", handshake.Value);
                // The first card is read only after READY has been sent, so the client is expected
                // to wait for it.
                Write(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
                Assert.Contains("\"state\":\"first\"", Read(pipe).Value);
                Write(pipe, 1, "{\"cmd\":\"SET_ACTIVITY\"}");

                // With two owners holding cards, the newest one set is the one sent.
                DiscordPresence.Set(second, Card("second"));
                Assert.Contains("\"state\":\"second\"", Read(pipe).Value);
                Write(pipe, 1, "{\"cmd\":\"SET_ACTIVITY\"}");

                DiscordPresence.Clear(second);
                // Clearing the newer card and then the older leaves none; the client may still
                // send SET_ACTIVITY frames, each of which is answered, and then must close the
                // pipe, seen as op -1.
                DiscordPresence.Clear(first);
                var end = Read(pipe);
                while (end.Key == 1) { Write(pipe, 1, "{\"cmd\":\"SET_ACTIVITY\"}"); end = Read(pipe); }
                Assert.Equal(-1, end.Key);
            }
        }

        [Fact]
        public void Libraries_AnEmbeddedHelperResolvesOnceFromTheExe()
        {
            // After Install, loading Microsoft.Web.WebView2.Core by name gives the same Assembly
            // whatever version is asked for, and its empty Location shows it was loaded from bytes
            // and not from a file.
            Libraries.Install();
            Assembly first = Assembly.Load("Microsoft.Web.WebView2.Core");
            Assert.Same(first, Assembly.Load("Microsoft.Web.WebView2.Core, Version=9.9.9.9"));
            Assert.Equal("", first.Location);
        }
    }
}
