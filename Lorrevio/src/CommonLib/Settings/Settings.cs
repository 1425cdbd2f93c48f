/*
 * Holds the process-wide settings as one lazily created instance, loaded from settings.json in the
 * data folder and written back only by Commit. A JSON snapshot of the last loaded or committed
 * state lets RollBack discard unsaved edits. Setters other than SetPort change memory only. One
 * lock guards creation, Commit and RollBack, but not property reads and writes. CheckPort and
 * SetPort keep the HTTP, HTTPS, devices websocket and monitoring ports distinct and free.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using CommonLib.Crypto;
using Lorrevio.CommonLib;
using Newtonsoft.Json;

namespace CommonLib.Settings
{
    /// <summary>
    /// Configurações do Web Receiver, guardadas em &lt;Path&gt;/settings.json. As alterações só vão para o
    /// arquivo no Commit; RollBack volta aos valores do último Commit.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Created on the first GetInstance call and never replaced, so every caller shares and
        /// edits the same object.
        /// </summary>
        private static Settings instance;
        /// <summary>
        /// Guards creation in GetInstance and the snapshot in Commit and RollBack; C# locks are
        /// re-entrant, so GetInstance can call Commit while holding it.
        /// </summary>
        private static readonly object settingsLock = new object();
        /// <summary>
        /// Shared by load, save and RollBack; Replace makes populated values overwrite current ones
        /// instead of merging into them, and Indented keeps the file readable.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };
        /// <summary>
        /// JSON text of the last loaded or committed state; RollBack repopulates the object from
        /// it.
        /// </summary>
        private string committed;

        public ushort HttpPort { get; set; } = 80;
        public ushort HttpsPort { get; set; } = 443;
        public bool HttpsRedirection { get; set; } = false;
        public ushort DevicesWebsocketPort { get; set; } = 8081;
        public string MainServer { get; set; } = "127.0.0.1";
        public ushort MainServerPort { get; set; } = 9001;
        public string BackupServer { get; set; } = "127.0.0.1";
        public ushort BackupServerPort { get; set; } = 9002;
        public bool EnableBackupPort { get; set; } = false;
        public string SoftwareAutomacao { get; set; } = "moni";
        public string KeepAlive { get; set; } = "1011sssssssssss@T";
        public int DisconnectionEventDelay { get; set; } = 5;
        public bool InicializaWbxWin { get; set; } = false;
        public bool DescartaEvt412Paradox { get; set; } = false;
        public bool DescartaEvt354Paradox { get; set; } = false;
        public string ApiKey { get; set; } = null;
        /// <summary>
        /// Stored in the form returned by Hash.EncryptPwCom; HashPassword recomputes its key from
        /// it on every read, so changing this property changes the key at once.
        /// </summary>
        public string CryptPassword { get; set; } = Hash.EncryptPwCom("123456");
        /// <summary>Chave (MD5) da senha de comunicação, usada no login das centrais.</summary>
        [JsonIgnore]
        public byte[] HashPassword
        {
            // Not serialized (JsonIgnore), so it never appears in settings.json and RollBack
            // restores it only through CryptPassword.
            get { return Hash.KeyPwCom(Hash.DecryptPwCom(CryptPassword)); }
        }
        public bool PasswordDefault { get; set; } = false;
        /// <summary>
        /// Endereço que substitui o dos servidores externos (login, nuvem e site do fabricante com o catálogo
        /// de firmwares); null usa os endereços de fábrica.
        /// </summary>
        public string CloudUrl { get; set; } = null;
        /// <summary>Endereço onde os servidores deste programa escutam ("0.0.0.0" = todas as interfaces).</summary>
        public string ListenAddress { get; set; } = "0.0.0.0";

        /// <summary>
        /// Private but still read from and written to settings.json because of JsonProperty; reach
        /// it through GetPassword and SetPassword.
        /// </summary>
        [JsonProperty]
        private string Password { get; set; } = "1234";

        private Settings()
        {
        }

        private static string FileName
        {
            get { return Path.Combine(Utils.Path, "settings.json"); }
        }

        public static Settings GetInstance()
        {
            lock (settingsLock)
            {
                if (instance == null)
                {
                    var settings = new Settings();
                    try
                    {
                        // Only keys present in the file are overwritten, and missing keys keep
                        // their defaults. If parsing throws midway, the properties already set
                        // stay and the rest keep their defaults.
                        if (File.Exists(FileName))
                            JsonConvert.PopulateObject(File.ReadAllText(FileName), settings, jsonSettings);
                    }
                    catch (Exception e)
                    {
                        Utils.PrintError("Settings: falha ao ler " + FileName + " - " + e.Message);
                    }
                    // The snapshot is taken before the instance is published, so RollBack has a
                    // baseline even when nothing was committed.
                    settings.committed = JsonConvert.SerializeObject(settings, jsonSettings);
                    instance = settings;
                    // A missing file is created with the defaults; an existing file that failed to
                    // parse is left untouched.
                    if (!File.Exists(FileName))
                        settings.Commit();
                }
                return instance;
            }
        }

        /// <summary>
        /// Any value but "sigma" counts as client, including the default "moni" and null.
        /// </summary>
        public bool IsClient()
        {
            return SoftwareAutomacao != "sigma";
        }

        /// <summary>
        /// A porta não pode ser a de outro serviço deste programa, nem estar ocupada por outro programa
        /// (a porta atual do próprio serviço é aceita).
        /// </summary>
        public bool CheckPort(SERVER_PORT type, ushort port)
        {
            // Checks run in order: another service's port is rejected, then the service's own
            // current port is accepted without probing, then active TCP listeners are scanned.
            // With the defaults, CheckPort(HTTP, 443) is false, CheckPort(HTTP, 80) is true even
            // while port 80 is listening, and CheckPort(HTTP, 8080) is false only if something
            // listens on 8080.
            if (type != SERVER_PORT.HTTP && port == HttpPort)
                return false;
            // An HTTPS port of 0 is skipped, so 0 is never treated as taken by HTTPS.
            if (type != SERVER_PORT.HTTPS && HttpsPort > 0 && port == HttpsPort)
                return false;
            if (type != SERVER_PORT.DEVICES_SOCKET && port == DevicesWebsocketPort)
                return false;
            // MainServerPort is a local port to protect only when IsClient is false.
            if (type != SERVER_PORT.Monitoring && !IsClient() && port == MainServerPort)
                return false;
            if (port == GetPort(type))
                return true;

            // Covers listeners of every process on any local address, this one included.
            foreach (var ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
            {
                if (ep.Port == port)
                    return false;
            }
            return true;
        }

        private ushort GetPort(SERVER_PORT type)
        {
            switch (type)
            {
                case SERVER_PORT.HTTP: return HttpPort;
                case SERVER_PORT.HTTPS: return HttpsPort;
                case SERVER_PORT.Monitoring: return MainServerPort;
                // DEVICES_SOCKET and any other value land here.
                default: return DevicesWebsocketPort;
            }
        }

        /// <summary>
        /// Troca a porta e grava as configurações.
        /// </summary>
        public bool SetPort(SERVER_PORT type, ushort port)
        {
            switch (type)
            {
                case SERVER_PORT.HTTP: HttpPort = port; break;
                case SERVER_PORT.HTTPS: HttpsPort = port; break;
                case SERVER_PORT.Monitoring: MainServerPort = port; break;
                case SERVER_PORT.DEVICES_SOCKET: DevicesWebsocketPort = port; break;
            }
            // Commits right away, so other unsaved edits on the shared instance are written too;
            // an unmatched type changes no port but still commits.
            return Commit();
        }

        public bool Commit()
        {
            lock (settingsLock)
            {
                try
                {
                    var json = JsonConvert.SerializeObject(this, jsonSettings);
                    // Creates the data folder on first save; a failure here or in the write
                    // returns false and leaves committed at the previous snapshot.
                    Directory.CreateDirectory(Utils.Path);
                    File.WriteAllText(FileName, json);
                    committed = json;
                    return true;
                }
                catch (Exception e)
                {
                    Utils.PrintError("Settings.Commit(): " + e.Message);
                    return false;
                }
            }
        }

        public void RollBack()
        {
            lock (settingsLock)
            {
                // Restores every serialized property, Password included, to the last committed or
                // loaded values.
                JsonConvert.PopulateObject(committed, this, jsonSettings);
            }
        }

        public void GenerateApiKey()
        {
            // 16 random bytes become 32 lowercase hex characters; nothing is saved until Commit.
            ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLower();
        }

        public string GetPassword()
        {
            return Password;
        }

        public void SetPassword(string password)
        {
            Password = password;
        }

        /// <summary>
        /// Guarda a senha de comunicação na forma reversível.
        /// </summary>
        public bool SetCommPassword(string password)
        {
            try
            {
                // Any exception from Hash.EncryptPwCom is logged and returns false, leaving
                // CryptPassword unchanged; the new value is saved only by Commit.
                CryptPassword = Hash.EncryptPwCom(password);
                return true;
            }
            catch (Exception e)
            {
                Utils.PrintError("SetCommPassword(): " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Always returns true and does not commit.
        /// </summary>
        public bool SetCommDefaultPassword(bool passwordDefault)
        {
            PasswordDefault = passwordDefault;
            return true;
        }
    }
}
