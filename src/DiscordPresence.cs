/*
 * Keeps one presence activity per caller and pushes the newest one to the local Discord client
 * over a named pipe from one background thread. Set and Clear only edit a locked dictionary and
 * signal an event. The worker that the first accepted Set starts picks the newest card, opens or
 * reuses a pipe for that card's application id, and sends when the timing allows. Frames are an
 * 8-byte header (opcode, then body length, as ints in machine byte order) followed by UTF-8 JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Ralvalio
{
    // Shows what the user is watching in their Discord status.
    //
    // One worker, one pipe. Several frames can ask at once, one will not outrank
    // another and Discord holds one card for the profile. So every request files
    // itself under its frame and the worker gives the pipe whichever card was
    // asked last, and if none are left it empties it.
    //
    // A sent card is kept and sent again once a minute, and a change goes out no
    // sooner than four seconds after the last send, so an edit lands without every
    // progress tick sending anything.
    internal static class DiscordPresence
    {
        /// <summary>
        /// The worker appends 0 through 9 to this prefix when looking for the client's pipe.
        /// </summary>
        public static string PipeName = @"discord-ipc-";

        /// <summary>
        /// All timings are in milliseconds, measured against Environment.TickCount differences.
        /// </summary>
        private const int Gap = 4000;
        private const int Retry = 15000;
        private const int Resend = 60000;
        private const int ReplyWait = 3000;
        private const int ConnectWait = 300;
        /// <summary>
        /// MaxActivity caps the serialized activity a caller may submit, and MaxFrame caps any
        /// reply body read back.
        /// </summary>
        private const int MaxActivity = 4096;
        private const int MaxFrame = 65536;

        /// <summary>
        /// The last outcome in words ("idle", "ready", "sent", "refused: …", "lost: …" or "no
        /// discord"), written by the worker thread and read without a lock.
        /// </summary>
        public static string State = "idle";

        private sealed class Card
        {
            public string App;
            public string Activity;
            public long Stamp;
        }

        private static readonly object gate = new object();
        /// <summary>
        /// Keyed by owner, so a second Set from the same owner replaces its card rather than adding
        /// one.
        /// </summary>
        private static readonly Dictionary<object, Card> cards = new Dictionary<object, Card>();
        /// <summary>
        /// Auto-reset, so several signals while the worker is busy collapse into one wake-up; the
        /// worker rereads Latest each pass, so none is missed.
        /// </summary>
        private static readonly AutoResetEvent wake = new AutoResetEvent(false);
        private static Thread worker;
        private static long stamps;

        /// <summary>
        /// Expects a deserialized JSON object holding an "app" string and an "activity" object. If
        /// the activity is present but is not an object, the call does nothing and the owner's
        /// existing card stays as it was.
        /// </summary>
        public static void Set(object owner, object word)
        {
            var request = word as Dictionary<string, object>;
            if (request == null) return;

            object appValue, activityValue;
            request.TryGetValue("app", out appValue);
            request.TryGetValue("activity", out activityValue);

            var app = appValue as string;

            // No activity, or a bad application id, puts the frame's card away.
            if (activityValue == null || !IsId(app)) { Clear(owner); return; }

            if (!(activityValue is Dictionary<string, object>)) return;

            // Serializing here lets the worker send ready-made JSON and detect changes by plain
            // string comparison.
            var json = new JavaScriptSerializer().Serialize(activityValue);
            if (json.Length > MaxActivity) return;

            lock (gate)
            {
                // Stamps rise under the lock, so the last caller through it is the one Latest
                // picks.
                cards[owner] = new Card { App = app, Activity = json, Stamp = ++stamps };

                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Name = "Discord" };
                    worker.Start();
                }
            }

            wake.Set();
        }

        public static void Clear(object owner)
        {
            // Signals only when a card was actually removed, so clearing an unknown owner does
            // nothing.
            lock (gate) { if (!cards.Remove(owner)) return; }
            wake.Set();
        }

        private static bool IsId(string id)
        {
            // Accepts 5 to 24 ASCII digits: "12345" passes, while "1234" and "12a45" fail.
            if (id == null || id.Length < 5 || id.Length > 24) return false;
            foreach (var c in id) if (c < '0' || c > '9') return false;
            return true;
        }

        private static Card Latest()
        {
            lock (gate)
            {
                Card latest = null;
                foreach (var card in cards.Values)
                    if (latest == null || card.Stamp > latest.Stamp) latest = card;
                return latest;
            }
        }

        private static void Run()
        {
            NamedPipeClientStream pipe = null;
            string app = null;
            string sent = null;

            // So the first card is not kept back by a timer that ran from zero.
            var last = Environment.TickCount - Gap;

            while (true)
            {
                var card = Latest();

                if (card == null)
                {
                    // With nothing to show, the pipe is dropped and the thread sleeps until Set or
                    // Clear signals.
                    Close(ref pipe);
                    sent = null;
                    State = "idle";
                    wake.WaitOne();
                    continue;
                }

                // A connection is bound to the client_id sent in its handshake, so changing
                // application needs a new pipe.
                if (pipe != null && app != card.App) Close(ref pipe);

                if (pipe == null)
                {
                    // Reset so the first card on a new pipe is never taken as already shown.
                    sent = null;
                    pipe = Open(card.App);
                    app = card.App;
                    if (pipe == null) { wake.WaitOne(Retry); continue; }
                }

                // Int subtraction of tick counts stays correct across TickCount wrapping, because
                // C# arithmetic is unchecked by default.
                var wait = Environment.TickCount - last;

                // For example, an unchanged card sent 10 s ago sleeps 50 s before resending, while
                // a changed card 1 s after a send sleeps 3 s.
                if (card.Activity == sent && wait < Resend) { wake.WaitOne(Resend - wait); continue; }
                if (wait < Gap) { wake.WaitOne(Gap - wait); continue; }

                // Set before sending, so a failed send still counts toward both the gap and the
                // resend interval.
                last = Environment.TickCount;

                // On failure the pipe is closed and sent is reset on reconnect, so the card goes
                // out again on a new connection.
                if (Send(pipe, card.Activity)) sent = card.Activity;
                else { Close(ref pipe); wake.WaitOne(Retry); }
            }
        }

        // Stops at the first pipe that connects, whether Discord accepts there or not.
        private static NamedPipeClientStream Open(string app)
        {
            for (var i = 0; i < 10; i++)
            {
                var pipe = new NamedPipeClientStream(".", PipeName + i, PipeDirection.InOut, PipeOptions.None);

                try { pipe.Connect(ConnectWait); }
                catch (Exception) { pipe.Dispose(); continue; }

                try
                {
                    // Opcode 0 is the handshake. The id is digits only, so splicing it into JSON
                    // needs no escaping.
                    Write(pipe, 0, "{\"v\":1,\"client_id\":\"" + app + "\"}");
                    var reply = Read(pipe);

                    if (reply.Key == 1 && reply.Value.Contains("\"READY\"")) { State = "ready"; return pipe; }

                    // The desktop app is there but this application id is not live
                    // on the local build. Nothing will ever be sent here, so do not
                    // ask every pipe in turn and get the same answer ten times.
                    State = "refused: " + reply.Value;
                }
                catch (Exception ex) { State = "refused: " + ex.Message; }

                pipe.Dispose();
                return null;
            }

            // Reached only when none of the ten pipe names accepted a connection within 300 ms.
            State = "no discord";
            return null;
        }

        // Pings that arrive before the reply are answered with a pong carrying the
        // same payload, and the reply is read again.
        private static bool Send(NamedPipeClientStream pipe, string activity)
        {
            try
            {
                // Opcode 1 carries the command, and the activity is spliced in raw because it is
                // already JSON. Each send gets a fresh GUID nonce.
                Write(pipe, 1,
                    "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + Process.GetCurrentProcess().Id +
                    ",\"activity\":" + activity + "},\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}");

                var reply = Read(pipe);
                // Opcode 3 is a ping, answered with opcode 4 carrying its payload.
                while (reply.Key == 3) { Write(pipe, 4, reply.Value); reply = Read(pipe); }

                if (reply.Key != 1) return false;

                // An ERROR reply still returns true, so that card counts as sent and is retried
                // only by the minute resend.
                State = reply.Value.Contains("\"ERROR\"") ? "refused: " + reply.Value : "sent";
                return true;
            }
            catch (Exception ex) { State = "lost: " + ex.Message; return false; }
        }

        private static void Close(ref NamedPipeClientStream pipe)
        {
            if (pipe == null) return;
            try { pipe.Dispose(); } catch (Exception) { }
            pipe = null;
        }

        private static void Write(Stream pipe, int op, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            // For a body "{}", the frame is 10 bytes: opcode, length 2, then the two body bytes.
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);

            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
        }

        private static KeyValuePair<int, string> Read(Stream pipe)
        {
            // The blocking read runs as a task so the worker can stop waiting after ReplyWait, and
            // a timeout throws, which callers turn into a refused or lost State.
            var read = Task.Run(() =>
            {
                var head = Fill(pipe, 8);
                var op = BitConverter.ToInt32(head, 0);
                var length = BitConverter.ToInt32(head, 4);
                // A negative or oversized length throws instead of allocating a buffer of that
                // size.
                if (length < 0 || length > MaxFrame) throw new IOException("frame of " + length);
                return new KeyValuePair<int, string>(op, Encoding.UTF8.GetString(Fill(pipe, length)));
            });

            if (!read.Wait(ReplyWait)) throw new IOException("no reply");
            return read.Result;
        }

        private static byte[] Fill(Stream pipe, int count)
        {
            var bytes = new byte[count];
            // A pipe read may return fewer bytes than asked for, so this loops until count is
            // filled, and zero bytes means the other end closed.
            for (var i = 0; i < count;)
            {
                var n = pipe.Read(bytes, i, count - i);
                if (n <= 0) throw new IOException("the pipe ended");
                i += n;
            }
            return bytes;
        }
    }
}
