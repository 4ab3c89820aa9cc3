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
    // Holds one card per caller (one per tab) and sends the newest of them to
    // Discord, so several tabs share one square and a clear wipes only its own.
    // Sends ride the same frames the client does, sit at least a few seconds
    // apart, and only repeat every so often - so an idle board cannot be hammered
    // past the rate limit, and the worker keeps no pipe while nothing is shown.
	internal static class DiscordPresence
	{
        // The pipe missing is the normal state for anyone without Discord.
        public static string PipeName = "discord-ipc-";

        private const int Gap = 4000;
        private const int Retry = 15000;
        private const int Resend = 60000;
        private const int ReplyWait = 3000;
        private const int ConnectWait = 300;
        private const int MaxActivity = 4 * 1024;
        private const int MaxFrame = 64 * 1024;

        private sealed class Card { public string App, Activity; public long Stamp; }

        private static readonly object gate = new object();
        private static readonly Dictionary<object, Card> cards = new Dictionary<object, Card>();
        private static readonly AutoResetEvent wake = new AutoResetEvent(false);
        private static Thread worker;
        private static long stamps;

        public static string State = "idle";

        public static void Set(object owner, object word)
        {
            var message = word as Dictionary<string, object>;
            if (message == null) return;
            object appWord, activityWord;
            message.TryGetValue("app", out appWord);
            message.TryGetValue("activity", out activityWord);
            var app = appWord as string;

            // A missing activity or a bad app id is treated as a clear for this owner.
            if (activityWord == null || !IsId(app))
            {
                Clear(owner);
                return;
            }
            // An activity that is not an object is ignored, and the owner's previous card stays.
            if (!(activityWord is Dictionary<string, object>)) return;

            var text = new JavaScriptSerializer().Serialize(activityWord);
            // An oversized activity is dropped the same way, leaving the previous card in place.
            if (text.Length > MaxActivity) return;

            lock (gate)
            {
                // Stamps only grow, so whichever owner set last is shown. Setting again makes that
                // owner newest even with the same content.
                cards[owner] = new Card { App = app, Activity = text, Stamp = ++stamps };
                if (worker == null)
                {
                    // The worker is started once and never stops. It idles on wake while no cards
                    // exist.
                    worker = new Thread(Run) { IsBackground = true, Name = "Discord" };
                    worker.Start();
                }
            }
            wake.Set();
        }

		public static void Clear(object owner)
        {
            lock (gate)
            {
                // Clearing an owner that holds no card changes nothing and does not wake the
                // worker.
                if (!cards.Remove(owner)) return;
            }
			wake.Set();
		}

        private static bool IsId(string id)
        {
            // Only 5 to 24 plain digits pass. This is what lets the id be spliced into the
            // handshake JSON without escaping.
            if (id == null || id.Length < 5 || id.Length > 24) return false;
            foreach (var c in id)
                if (c < '0' || c > '9') return false;
            return true;
        }

        // The newest card any caller holds, or null when there are none.
        private static Card Latest()
        {
            lock (gate)
            {
                Card best = null;
                foreach (var card in cards.Values)
                    if (best == null || card.Stamp > best.Stamp) best = card;
                return best;
            }
        }


		// --- Sending ----------------------------------------------------
		// The worker is the only thing that touches the pipe. It forms a
        // connection only while something is worth sending and drops it as
        // soon as the cards clear, so nothing is held while Discord is shut.
        private static void Run()
        {
            NamedPipeClientStream pipe = null;
            string attached = null;
            string last = null;    // what Discord last accepted; repeats only after Resend
            // Starting one Gap in the past lets the very first card go out at once instead of
            // after a four second wait.
            var sent = Environment.TickCount - Gap;

            while (true)
            {
                var card = Latest();
                if (card == null)
                {
                    Close(ref pipe);
                    // Forgetting what was accepted means the next card is sent rather than treated
                    // as a repeat.
                    last = null;
                    State = "idle";
                    wake.WaitOne();
                    continue;
                }
                // The client_id is bound at the handshake, so a card for another app needs a fresh
                // connection.
                if (pipe != null && attached != card.App) Close(ref pipe);
                if (pipe == null)
                {
                    // A new connection has accepted nothing yet, so the current card must go out
                    // again.
                    last = null;
                    pipe = Open(card.App);
                    attached = card.App;
                    if (pipe == null) { wake.WaitOne(Retry); continue; }
                }

                // Tick subtraction stays right across the TickCount wrap in unchecked int math.
                // For example, sent at 1000 and now 3000 gives waited 2000, which is under Gap, so
                // the worker sleeps 2000 more.
                var waited = Environment.TickCount - sent;
                // An unchanged card is only repeated once Resend has passed since the last send. A
                // Set or Clear wakes the wait early so a new card is not held back.
                if (card.Activity == last && waited < Resend)
                    wake.WaitOne((int)(Resend - waited));
                else if (waited < Gap)
                    wake.WaitOne(Gap - waited);
                else
                {
                    sent = Environment.TickCount;
                    if (Send(pipe, card.Activity)) last = card.Activity;
                    else { Close(ref pipe); wake.WaitOne(Retry); }
                }
            }
        }

        // One connection, handed over only once Discord says READY.
        private static NamedPipeClientStream Open(string app)
        {
            for (var index = 0; index < 10; index++)
            {
                var pipe = new NamedPipeClientStream(".", PipeName + index,
                    PipeDirection.InOut, PipeOptions.None);
                try { pipe.Connect(ConnectWait); }
                catch (Exception) { pipe.Dispose(); continue; }

                try
                {
                    Write(pipe, 0, "{\"v\":1,\"client_id\":\"" + app + "\"}");
                    var answer = Read(pipe);
                    if (answer.Key == 1 && answer.Value.Contains("\"READY\""))
                    {
                        State = "ready";
                        return pipe;
                    }
                    State = "refused: " + answer.Value;
                }
                catch (Exception error) { State = "refused: " + error.Message; }
                // Once a pipe answers, the search stops even if the handshake was refused. Later
                // indexes are tried only when connecting fails.
                pipe.Dispose();
                return null;
            }
            State = "no discord";
            return null;
        }

        private static bool Send(NamedPipeClientStream pipe, string activity)
        {
            try
            {
                Write(pipe, 1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":"
                    + Process.GetCurrentProcess().Id + ",\"activity\":" + activity
                    + "},\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}");

                var answer = Read(pipe);
                // Op 3 is a ping. It is answered with op 4 carrying the same payload, then the
                // real reply is awaited.
                while (answer.Key == 3) { Write(pipe, 4, answer.Value); answer = Read(pipe); }
                if (answer.Key != 1) return false;

                // An ERROR reply still counts as delivered. The connection is kept and the same
                // activity is not retried until Resend.
                State = answer.Value.Contains("\"ERROR\"") ? "refused: " + answer.Value : "sent";
                return true;
            }
            catch (Exception error) { State = "lost: " + error.Message; return false; }
        }

        private static void Close(ref NamedPipeClientStream pipe)
        {
            if (pipe == null) return;
            try { pipe.Dispose(); } catch (Exception) { }
            pipe = null;
        }


		// --- The framing ------------------------------------------------
		// An eight byte head - a little-endian number and a little-endian
        // length - then a UTF-8 message.
        private static void Write(Stream pipe, int op, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            var frame = new byte[8 + body.Length];
            // BitConverter follows machine byte order, which is little-endian on the Windows
            // targets this runs on.
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
        }

        // A stalled reply has to be noticed, because blocking on one is the
        // whole picture freezing.
        private static KeyValuePair<int, string> Read(Stream pipe)
        {
            var waiting = Task.Run(() =>
            {
                var head = Fill(pipe, 8);
                var op = BitConverter.ToInt32(head, 0);
                var length = BitConverter.ToInt32(head, 4);
                // The length bound keeps a corrupt head from causing a huge allocation.
                if (length < 0 || length > MaxFrame) throw new IOException("frame of " + length);
                return new KeyValuePair<int, string>(op, Encoding.UTF8.GetString(Fill(pipe, length)));
            });
            // A timeout throws, so Send reports failure and Run closes the pipe rather than
            // waiting on it.
            if (!waiting.Wait(ReplyWait)) throw new IOException("no reply");
            return waiting.Result;
        }

        private static byte[] Fill(Stream pipe, int count)
        {
            var bytes = new byte[count];
            var read = 0;
            while (read < count)
            {
                var had = pipe.Read(bytes, read, count - read);
                // A zero read means the other end closed. Without this the loop would spin
                // forever.
                if (had <= 0) throw new IOException("the pipe ended");
                read += had;
            }
            return bytes;
        }
    }
}
