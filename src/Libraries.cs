/*
 * Loads the helper assemblies and the native loader library from resources embedded in the
 * executable. Install hooks the domain's assembly-resolve event. Each requested managed assembly
 * is then read from a resource named with the "lib." prefix, loaded from its bytes and cached by
 * simple name in the shared dictionary. LoaderFolder instead copies the native loader into a
 * per-user folder named from the file's hash, rewriting it only when the copy on disk differs, and
 * returns that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Ralvalio
{
    // The helper DLLs are compiled into Ralvalio.exe as resources.
    internal static class Libraries
    {
        /// <summary>
        /// Keyed by simple name, so a later request for the same name returns the assembly already
        /// loaded, whatever version or culture the request carries.
        /// </summary>
        private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

        private static byte[] Read(string name)
        {
            using (var stream = typeof(Libraries).Assembly.GetManifestResourceStream("lib." + name))
            {
                // A missing resource gives null, which the resolve handler returns as its own
                // answer.
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                int read = 0;
                // One Read call may return fewer bytes than asked for, so reading repeats until
                // the buffer is full or the stream reports its end.
                while (read < bytes.Length)
                {
                    int got = stream.Read(bytes, read, bytes.Length - read);
                    if (got <= 0) break;
                    read += got;
                }
                return bytes;
            }
        }

        // Resolves a requested assembly from the embedded resources, loading
        // each one only once.
        public static void Install()
        {
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                string name = new AssemblyName(e.Name).Name;
                Assembly assembly;
                if (loaded.TryGetValue(name, out assembly)) return assembly;
                byte[] bytes = Read(name + ".dll");
                if (bytes == null) return null;
                assembly = Assembly.Load(bytes);
                loaded[name] = assembly;
                return assembly;
            };
        }

        // WebView2Loader.dll is a native Win32 library: the runtime can load it
        // only by path. It is written once per build into a folder named after
        // its hash and reused afterwards.
        public static string LoaderFolder()
        {
            byte[] bytes = Read("WebView2Loader.dll");
            string folder;
            using (var hash = SHA256.Create())
            {
                var bits = hash.ComputeHash(bytes);
                // Only the first 8 of the 32 hash bytes are used: "ab-cd-..." loses its dashes and
                // leaves 16 lowercase hex characters, so each distinct loader gets its own folder.
                folder = BitConverter.ToString(bits, 0, 8).Replace("-", "").ToLowerInvariant();
            }
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ralvalio", "bin", folder);
            string file = Path.Combine(root, "WebView2Loader.dll");
            // An identical copy already on disk is left as it is and not written again.
            if (!Same(file, bytes))
            {
                Directory.CreateDirectory(root);
                File.WriteAllBytes(file, bytes);
            }
            return root;
        }

        private static bool Same(string file, byte[] bytes)
        {
            byte[] current;
            // A missing or unreadable file counts as different, so LoaderFolder writes it afresh.
            try { current = File.ReadAllBytes(file); }
            catch (IOException) { return false; }
            if (current.Length != bytes.Length) return false;
            for (int i = 0; i < bytes.Length; i++) if (current[i] != bytes[i]) return false;
            return true;
        }
    }
}
