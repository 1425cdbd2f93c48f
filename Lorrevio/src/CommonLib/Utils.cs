/*
 * Static helpers shared by the program. They resolve a data folder from the environment or the
 * platform. A locked logger writes each line to the console in a color and appends it to a daily
 * file. Other helpers pack little- and big-endian integers, parse hex and firmware versions, and
 * read and write small files under the data folder. Path is recomputed on each access, so every
 * helper follows LORREVIO_PATH as it stands at call time.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json.Linq;

namespace Lorrevio.CommonLib
{
    /// <summary>
    /// Funções comuns: log no console e em arquivo, conversões de bytes e hex, versão de firmware e
    /// pasta de dados.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Serializes the console color swap and the file append, so lines from concurrent threads
        /// neither interleave nor take another line's color.
        /// </summary>
        private static readonly object logLock = new object();

        public static string VersionWebReceiver = "";
        public static int numConnectDRALELIN = 0;

        /// <summary>
        /// Pasta de dados: LORREVIO_PATH quando definida; senão C:\Lorrevio\WebReceiver no Windows ou
        /// a pasta data ao lado do programa.
        /// </summary>
        public static string Path
        {
            get
            {
                // Read on every access; an empty variable counts as unset.
                var env = Environment.GetEnvironmentVariable("LORREVIO_PATH");
                if (!string.IsNullOrEmpty(env))
                    return env;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return @"C:\Lorrevio\WebReceiver";
                return System.IO.Path.Combine(AppContext.BaseDirectory, "data");
            }
        }

        public static string LogPath
        {
            get { return System.IO.Path.Combine(Path, "logs"); }
        }

        /// <summary>
        /// Páginas das centrais no site do fabricante, de onde sai o catálogo de firmwares.
        /// </summary>
        public static readonly string[] linkCentraisSite =
        {
            "https://www.vendor.example/produtos/cwr-32", "https://www.vendor.example/produtos/cwr-128i",
            "https://www.vendor.example/produtos/cwr-128", "https://www.vendor.example/produtos/chr-128"
        };

        /// <summary>
        /// Writes the console line first and the file second. The result reports only the file
        /// append, so false means the line reached the console but not the log.
        /// </summary>
        private static bool Log(string level, string message, ConsoleColor color)
        {
            var line = $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [{level}] {message}";
            lock (logLock)
            {
                // The previous color is restored so later direct console writes are not left in
                // this color.
                var old = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine(line);
                Console.ForegroundColor = old;

                try
                {
                    Directory.CreateDirectory(LogPath);
                    // One file per day, named by its yyyyMMdd date and appended under LogPath.
                    File.AppendAllText(System.IO.Path.Combine(LogPath, $"WebReceiver-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool PrintError(string message)
        {
            return Log("ERRO", message, ConsoleColor.Red);
        }

        public static bool PrintDebug(string message)
        {
            return Log("DEBUG", message, ConsoleColor.Gray);
        }

        /// <summary>
        /// Prefixes the type's simple name, e.g. "Settings: ".
        /// </summary>
        public static bool PrintDebug(Type type, string message)
        {
            return Log("DEBUG", type.Name + ": " + message, ConsoleColor.Gray);
        }

        public static bool PrintSuccess(string message)
        {
            return Log("OK", message, ConsoleColor.Green);
        }

        /// <summary>
        /// Dá a todos os usuários permissão de escrita na pasta de dados (só no Windows).
        /// </summary>
        public static void SetPermissionWritePath()
        {
            // On other platforms the call does nothing.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;
            try
            {
                var dir = new DirectoryInfo(Path);
                var security = dir.GetAccessControl();
                // Grants FullControl to the world SID (every user), inherited by subfolders and
                // files.
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                dir.SetAccessControl(security);
            }
            catch (Exception e)
            {
                // Errors go to the console only, not to the log file.
                Console.WriteLine("SetPermissionWritePath(): " + e.Message);
            }
        }

        public static byte[] HexToByteArray(string hex)
        {
            // Two characters make one byte, and an odd trailing character is dropped, so "0A1"
            // gives {0x0A}. Non-hex characters throw FormatException.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public static byte[] HexToByteArray(JToken hex)
        {
            // Converts the token with an explicit string cast, then parses it as above.
            return HexToByteArray((string)hex);
        }

        /// <summary>
        /// "1.0.33", "v1r0p33" ou "1r0.33" => (maior &lt;&lt; 16) | (menor &lt;&lt; 8) | patch; 0 quando vazia.
        /// </summary>
        public static int ConvertFwVersionToInt(string version)
        {
            if (string.IsNullOrEmpty(version))
                return 0;
            // Example: "v1r0p33" becomes "1r0p33", then "1.0.33", and splits into 1, 0 and 33.
            // Every 'v' is removed, not only a leading one.
            var parts = version.ToLower().Replace("v", "").Replace('r', '.').Replace('p', '.').Split('.');
            int result = 0;
            for (int i = 0; i < 3; i++)
            {
                int n = 0;
                // Missing or non-numeric parts count as 0, so "1.2" gives 1, 2 and 0.
                if (i < parts.Length)
                    int.TryParse(parts[i].Trim(), out n);
                // Each part keeps only its low 8 bits and is shifted in one byte at a time: 1, 0,
                // 33 yields (1 << 16) | (0 << 8) | 33 = 65569. A part of 256 becomes 0, and parts
                // past the third are ignored.
                result = (result << 8) | (n & 0xFF);
            }
            return result;
        }

        public static int ArrayToInt(byte[] data, int pos)
        {
            // Little-endian: bytes 01 02 03 04 at pos give 0x04030201. Needs four bytes from pos;
            // a top byte of 0x80 or more gives a negative result.
            return data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24);
        }

        public static int ArrayToIntReverse(byte[] data, int pos)
        {
            // Big-endian counterpart: the same bytes 01 02 03 04 give 0x01020304.
            return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
        }

        /// <summary>
        /// 16 bytes big-endian em quatro blocos de 32 bits; o bloco 0 (zonas 1-32) são os últimos 4 bytes.
        /// </summary>
        public static long[] ArrayToIntReverse128(byte[] data, int pos)
        {
            var ret = new long[4];
            for (int k = 0; k < 4; k++)
                ret[k] = (uint)ArrayToIntReverse(data, pos + 12 - 4 * k);
            return ret;
        }

        public static short ArrayToShort(byte[] data, int pos)
        {
            // Little-endian 16-bit read; bytes FF FF give -1.
            return (short)(data[pos] | (data[pos + 1] << 8));
        }

        public static void InsertIntOnArray(byte[] data, int pos, int value)
        {
            // Writes value little-endian into four bytes, the inverse of ArrayToInt at the same
            // pos.
            data[pos] = (byte)value;
            data[pos + 1] = (byte)(value >> 8);
            data[pos + 2] = (byte)(value >> 16);
            data[pos + 3] = (byte)(value >> 24);
        }

        public static bool HasOwnProperty(object json, string name)
        {
            // False for null, arrays and any other non-object token.
            return json is JObject obj && obj.ContainsKey(name);
        }

        public static bool HasColumn(IDataRecord reader, string name)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Compared case-insensitively with the invariant culture.
                if (reader.GetName(i).Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            // Seconds since the Unix epoch in UTC, returned in the machine's local time zone.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }

        /// <summary>
        /// Grava a senha de um usuário (login) no arquivo passwds da pasta de dados, uma linha por login.
        /// </summary>
        public static void gravaFilePasswds(string password, string login)
        {
            try
            {
                var file = System.IO.Path.Combine(Path, "passwds");
                // Drops every line that starts with the login followed by '=', so saving a login
                // again replaces its line. "adm" does not touch "admin=..." because the '=' is
                // part of the match. A missing file starts an empty list.
                var lines = File.Exists(file) ? File.ReadAllLines(file).Where(l => !l.StartsWith(login + "=")).ToList() : new System.Collections.Generic.List<string>();
                // The new line goes at the end, so file order follows the latest save.
                lines.Add(login + "=" + password);
                // When the data folder does not exist, the write throws and the error is only
                // logged.
                File.WriteAllLines(file, lines);
            }
            catch (Exception e)
            {
                PrintError("gravaFilePasswds(): " + e.Message);
            }
        }

        /// <summary>
        /// Trecho de str que começa em start e termina em end (ambos inclusos); null se não achar.
        /// </summary>
        public static string GetSubstringBetweenTwoStringBySubstring(string str, string start, string end)
        {
            int pIni = str.IndexOf(start);
            if (pIni < 0)
                return null;
            // The end is searched only after the whole start marker, so the two markers can't
            // overlap. Example: in "a[b]c" with "[" and "]", pIni = 1 and pFin = 3, so the length
            // is 3 + 1 - 1 = 3 and the result is "[b]".
            int pFin = str.IndexOf(end, pIni + start.Length);
            if (pFin < 0)
                return null;
            return str.Substring(pIni, pFin + end.Length - pIni);
        }

        /// <summary>
        /// Returns the text of fw_centrais/fw_centrais.json under the data folder, or null when the
        /// file is absent.
        /// </summary>
        public static string ReadFwCentraisJsonStr()
        {
            var file = System.IO.Path.Combine(Path, "fw_centrais", "fw_centrais.json");
            if (!File.Exists(file))
                return null;
            return File.ReadAllText(file);
        }

        /// <summary>
        /// Reads the named file from the same fw_centrais folder; null when absent.
        /// </summary>
        public static byte[] ReturnFwRadInByteArray(string arqRad)
        {
            var file = System.IO.Path.Combine(Path, "fw_centrais", arqRad);
            if (!File.Exists(file))
                return null;
            return File.ReadAllBytes(file);
        }

        public static bool IsValidEmail(string email)
        {
            try
            {
                return new MailAddress(email).Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}
