/*
 * Turns the command-line arguments into the settings for one run, starting from the default
 * profile, the game address and launcher mode. Each key=value argument is checked by a pattern or
 * rule for its key. A value that fails the check is dropped and the earlier setting stays, except
 * for --start, where an unmatched value clears it to null. Unknown keys are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Ralvalio
{
    internal sealed class Options
    {
        public string Profile = "default";
        public string Address = Program.GameAddress;
        public bool Launcher = true;
        public string SelfTest;
        public string Shot;
        public Dictionary<string, object> Start;
        public string UpdateFrom;
        public string UpdateSha;

        public static Options Parse(string[] args)
        {
            var options = new Options();
            foreach (string raw in args)
            {
                // --game has no '=', so it is checked before the split; after turning the launcher
                // off, the loop skips it like any other argument without a value.
                if (raw == "--game") options.Launcher = false;
                int split = raw.IndexOf('=');
                if (split < 0) continue;
                string key = raw.Substring(0, split);
                string value = raw.Substring(split + 1);

                // Profile and pipe names are limited to 1 to 32 letters, digits, underscores or
                // hyphens, so they can go into a command line as they are.
                if (key == "--profile" && Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,32}$")) options.Profile = value;
                else if (key == "--url" && IsLocal(value)) options.Address = value;
                else if (key == "--self-test" && value.Length > 0) options.SelfTest = Path.GetFullPath(value);
                else if (key == "--shot" && value.Length > 0) options.Shot = Path.GetFullPath(value);
                else if (key == "--start") options.Start = StartOf(value);
                else if (key == "--update-from" && IsLocal(value)) options.UpdateFrom = value;
                else if (key == "--update-sha" && Regex.IsMatch(value, "^[0-9a-f]{64}$")) options.UpdateSha = value;
                else if (key == "--discord-pipe" && Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,32}$")) DiscordPresence.PipeName = value;
            }
            return options;
        }

        // The window size and state to start with. A value that does not match
        // is ignored rather than trusted.
        private static Dictionary<string, object> StartOf(string value)
        {
            // Expects width x height, then windowed and maximized flags. For example,
            // "1280x720,1,0" gives width 1280, height 720, windowed true and maximized false.
            // Three or four digits keep int.Parse in range.
            var found = Regex.Match(value, @"^(\d{3,4})x(\d{3,4}),([01]),([01])$");
            if (!found.Success) return null;
            return new Dictionary<string, object>
            {
                { "width", int.Parse(found.Groups[1].Value) },
                { "height", int.Parse(found.Groups[2].Value) },
                { "windowed", found.Groups[3].Value == "1" },
                { "maximized", found.Groups[4].Value == "1" }
            };
        }

        // Only a plain http address on this machine is accepted.
        private static bool IsLocal(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttp
                && (uri.Host == "localhost" || uri.Host == "127.0.0.1");
        }
    }
}
