// Replacement for the CredentialManagement package (Windows Credential Manager), which NuGet does not serve
// here: a Credential is kept in the file credentials.json in the data folder (LORREVIO_PATH, else
// C:\Lorrevio\WebReceiver on Windows, else <AppContext.BaseDirectory>/data), keyed by Target.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1,
        DomainPassword,
        DomainCertificate,
        DomainVisiblePassword
    }

    public enum PersistanceType
    {
        Session = 1,
        LocalComputer,
        Enterprise
    }

    public class Credential
    {
        private static readonly object fileLock = new object();

        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.Session;

        private static string FileName
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("LORREVIO_PATH");
                if (string.IsNullOrEmpty(dir))
                    dir = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"C:\Lorrevio\WebReceiver" : Path.Combine(AppContext.BaseDirectory, "data");
                return Path.Combine(dir, "credentials.json");
            }
        }

        private static Dictionary<string, string[]> Read()
        {
            if (!File.Exists(FileName))
                return new Dictionary<string, string[]>();
            return JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FileName)) ?? new Dictionary<string, string[]>();
        }

        public bool Save()
        {
            if (string.IsNullOrEmpty(Target))
                throw new InvalidOperationException("Target must be specified to save a credential.");
            lock (fileLock)
            {
                var all = Read();
                all[Target] = new[] { Username, Convert.ToBase64String(Encoding.UTF8.GetBytes(Password ?? "")), Type.ToString() };
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                File.WriteAllText(FileName, JsonSerializer.Serialize(all));
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    File.SetUnixFileMode(FileName, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                return true;
            }
        }

        public bool Load()
        {
            lock (fileLock)
            {
                if (!Read().TryGetValue(Target ?? "", out var c))
                    return false;
                Username = c[0];
                Password = Encoding.UTF8.GetString(Convert.FromBase64String(c[1]));
                Type = Enum.Parse<CredentialType>(c[2]);
                return true;
            }
        }
    }
}
