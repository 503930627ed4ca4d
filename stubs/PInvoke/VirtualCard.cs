// The virtual card the stand-ins share (a device: a plain stand-in). It is the folder named by the
// environment variable DALNEVO_CARD: `reader`, `number`, `guid` and `atr` (hex), `issuer.icf` once
// stored, and one folder per key container holding `<spec>.key` per key pair and `<spec>.cer`,
// `<spec>.req`, `<spec>.proof` per key spec (spec 0 for container-wide values).
using System;
using System.IO;
using System.Linq;

namespace PInvoke
{
    internal static class VirtualCard
    {
        public static string Folder => Environment.GetEnvironmentVariable("DALNEVO_CARD");

        public static bool Present => !string.IsNullOrEmpty(Folder) && File.Exists(Path.Combine(Folder, "reader"));

        public static string Reader => File.ReadAllText(Path.Combine(Folder, "reader")).Trim();

        public static string Number => File.ReadAllText(Path.Combine(Folder, "number")).Trim();

        public static byte[] Guid
        {
            get
            {
                var hex = File.ReadAllText(Path.Combine(Folder, "guid")).Trim();
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public static string[] Containers => Directory.GetDirectories(Folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// True when the scope or key name names no reader, or the card's reader.
        /// </summary>
        public static bool InReader(string name, out string rest)
        {
            rest = name ?? "";
            if (!rest.StartsWith(@"\\.\", StringComparison.Ordinal)) return true;
            var end = rest.IndexOf('\\', 4);
            var reader = end < 0 ? rest.Substring(4) : rest.Substring(4, end - 4);
            rest = end < 0 ? "" : rest.Substring(end + 1);
            return reader == Reader;
        }

        public static string KeyFile(string container, uint spec, string kind) => Path.Combine(Folder, container, $"{spec}.{kind}");
    }
}
