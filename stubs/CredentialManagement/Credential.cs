// Replacement for the CredentialManagement package (Windows Credential Manager), which NuGet does not serve
// here: a Credential's Username and Password are kept in the file credentials.json in the data folder
// (LORREVIO_PATH, else C:\Lorrevio\WebReceiver on Windows, else <AppContext.BaseDirectory>/data), keyed by Target.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        LocalComputer = 2
    }

    public class Credential
    {
        private static readonly object fileLock = new object();

        public string Username { get; set; }
        public string Password { get; set; }
        public string Target { get; set; }
        public CredentialType Type { get; set; }
        public PersistanceType PersistanceType { get; set; }

        private class Entry
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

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

        private static Dictionary<string, Entry> Read()
        {
            if (!File.Exists(FileName))
                return new Dictionary<string, Entry>();
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FileName));
        }

        public bool Save()
        {
            lock (fileLock)
            {
                var all = Read();
                all[Target] = new Entry { Username = Username, Password = Password };
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                File.WriteAllText(FileName, JsonSerializer.Serialize(all));
                return true;
            }
        }

        public bool Load()
        {
            lock (fileLock)
            {
                if (!Read().TryGetValue(Target, out var c))
                    return false;
                Username = c.Username;
                Password = c.Password;
                return true;
            }
        }
    }
}
