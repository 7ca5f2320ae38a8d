/*
 * Appends timestamped, level-tagged lines to a log file, serialising writers of one instance on a
 * lock and moving the file aside once it reaches 1 MiB.
 */
using System;
using System.IO;

namespace Festplattenwarner {
    internal sealed class Logger {
        private readonly object gate = new object();

        public void Info(string message) {
            Write("INFO", message);
        }

        public void Warn(string message) {
            Write("WARN", message);
        }

        public void Error(string message, Exception ex) {
            Write("ERROR", string.Format("{0}: {1}", message, ex));
        }

        private void Write(string level, string message) {
            RuntimePaths.Ensure();
            lock (gate) {
                RotateIfNeeded();
                File.AppendAllText(RuntimePaths.LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} | {1} | {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }

        private static void RotateIfNeeded() {
            try {
                if (!File.Exists(RuntimePaths.LogFile)) return;
                var info = new FileInfo(RuntimePaths.LogFile);
                // 1048576 bytes is 1 MiB: a 1048575-byte log keeps growing, while one at 1048576
                // bytes is archived before the next append.
                if (info.Length < 1048576L) return;
                string archived = Path.Combine(RuntimePaths.Root, string.Format("Festplattenwarner-{0:yyyyMMdd-HHmmss}.log", DateTime.Now));
                // A second rotation within the same second reuses the name, so the older archive
                // is replaced; any failure is swallowed and appending continues.
                if (File.Exists(archived)) File.Delete(archived);
                File.Move(RuntimePaths.LogFile, archived);
            } catch {
            }
        }
    }
}
