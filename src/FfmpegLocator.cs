/*
 * Provides the path to a working ffmpeg executable that ships deflate-compressed inside the
 * assembly as a manifest resource. EnsureFfmpeg returns the cached path while that file still
 * passes IsUsable. Otherwise, under a lock, it tries a per-user application data folder and then
 * the temp folder, reusing a valid copy or extracting a fresh one. IsUsable accepts a file only if
 * it is large enough, starts with the executable header, and has a SHA-256 equal to that of the
 * decompressed resource. ExpectedHash computes that hash once and caches it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace AudioConverter
{
    internal static class FfmpegLocator
    {
        private const string ResourceName = "AudioConverter.ffmpeg.deflate";
        private const string FfmpegFileName = "ffmpeg-9.1.exe";
        /// <summary>
        /// Files under 20 MiB are rejected before any hashing is done.
        /// </summary>
        private const long MinimumValidSize = 20L * 1024L * 1024L;
        private static readonly object Gate = new object();
        /// <summary>
        /// Cached result shared by all callers; it is written only inside the lock.
        /// </summary>
        private static string _resolvedPath;
        private static byte[] _expectedHash;

        public static string EnsureFfmpeg(Action<string> status)
        {
            // The check outside the lock skips locking once a path is known, and the second check
            // inside the lock covers a thread that finished extraction meanwhile. Each call still
            // reads and hashes the whole file through IsUsable.
            if (!string.IsNullOrEmpty(_resolvedPath) && IsUsable(_resolvedPath)) return _resolvedPath;
            lock (Gate)
            {
                if (!string.IsNullOrEmpty(_resolvedPath) && IsUsable(_resolvedPath)) return _resolvedPath;

                string[] folders = {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AFC NXT", "engine"),
                    Path.Combine(Path.GetTempPath(), "AFC NXT", "engine")
                };

                Exception lastError = null;
                // A folder that cannot be created, written or verified records its exception and
                // the next folder is tried. If both fail, the last exception becomes the inner
                // exception.
                foreach (string folder in folders)
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                        string target = Path.Combine(folder, FfmpegFileName);
                        if (IsUsable(target)) { _resolvedPath = target; return target; }
                        if (status != null) status("Preparing the audio engine (first run only)…");
                        ExtractResource(target);
                        if (IsUsable(target)) { _resolvedPath = target; return target; }
                    }
                    catch (Exception ex) { lastError = ex; }
                }
                throw new InvalidOperationException("The built-in audio engine could not be prepared. Make sure your antivirus is not blocking the app and try again.", lastError);
            }
        }

        /// <summary>
        /// Decompresses into a uniquely named temp file beside the target and then moves it into
        /// place, so a half-written file never sits at the target path. An invalid existing target
        /// is deleted first. If the move fails because a valid copy is already in place, that copy
        /// is kept and the temp is discarded. Any other failure deletes the temp and rethrows.
        /// </summary>
        private static void ExtractResource(string target)
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (resource == null) throw new InvalidOperationException("The embedded audio engine is missing from this build.");
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var deflate = new DeflateStream(resource, CompressionMode.Decompress))
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        int read;
                        while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                            output.Write(buffer, 0, read);
                    }
                    try
                    {
                        if (File.Exists(target) && !IsUsable(target)) File.Delete(target);
                        File.Move(temp, target);
                    }
                    catch (IOException)
                    {
                        if (IsUsable(target)) { TryDelete(temp); return; }
                        throw;
                    }
                }
                catch
                {
                    TryDelete(temp);
                    throw;
                }
            }
        }

        private static bool IsUsable(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                var info = new FileInfo(path);
                if (info.Length < MinimumValidSize) return false;
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The two-byte header check rejects non-executables before the full hash is
                    // computed.
                    int a = s.ReadByte();
                    int b = s.ReadByte();
                    if (a != 0x4D || b != 0x5A) return false; // MZ
                    // Rewinds so that the hash covers the whole file, including the two bytes
                    // already read.
                    s.Position = 0;
                    byte[] expected = ExpectedHash();
                    byte[] actual;
                    using (var sha = SHA256.Create()) actual = sha.ComputeHash(s);
                    if (actual.Length != expected.Length) return false;
                    for (int i = 0; i < actual.Length; i++)
                        if (actual[i] != expected[i]) return false;
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Hashes the decompressed resource stream, so a file on disk matches only if it is
        /// byte-for-byte what ExtractResource writes. The cache is filled without a lock, and
        /// concurrent first calls compute the same bytes.
        /// </summary>
        private static byte[] ExpectedHash()
        {
            if (_expectedHash != null) return _expectedHash;
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (resource == null) throw new InvalidOperationException("The embedded audio engine is missing from this build.");
                using (var deflate = new DeflateStream(resource, CompressionMode.Decompress))
                using (var sha = SHA256.Create())
                {
                    _expectedHash = sha.ComputeHash(deflate);
                }
            }
            return _expectedHash;
        }

        /// <summary>
        /// Deletes a leftover temp file and ignores any error.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
