/*
 * Keeps one email and password pair in the operating system's credential store under a fixed
 * target name. It loads the pair at construction and reloads it after each save, so HasCredentials
 * reflects what the store actually holds.
 */
using Lorrevio.CommonLib;
using CredentialManagement;
using System;

namespace Lorrevio.Cloud
{
    public class CloudCredential
    {
        /// <summary>
        /// Every instance reads and writes this single entry.
        /// </summary>
        private const string TARGET = "LorrevioCloud";
        public string Email { get; private set; }
        public string Password { get; private set; }
        public bool HasCredentials { get; private set; }

        public CloudCredential()
        {
            // Load email and password
            HasCredentials = Load();
        }

        public bool SetCredentials(string email, string password)
        {
            // Cleared first, so a save that throws returns false.
            HasCredentials = false;
            // Store email and password
            try
            {
                var cred = new Credential
                {
                    Username = email,
                    Password = password,
                    Target = TARGET,
                    Type = CredentialType.Generic,
                    PersistanceType = PersistanceType.LocalComputer
                };
                // Persisted for this computer; a later save under the same target replaces the
                // stored pair.
                cred.Save();
                // Load email and password to verify it was saved correctly
                return HasCredentials = Load();
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
                Utils.PrintError(e.StackTrace);
            }
            return HasCredentials;
        }

        private bool Load()
        {
            try
            {
                // Load email and password
                Credential cred = new Credential
                {
                    Target = TARGET
                };
                // When nothing is stored, false is returned and Email and Password keep whatever
                // they held before.
                if (!cred.Load())
                    return false;
                Email = cred.Username;
                Password = cred.Password;
                return true;
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
                Utils.PrintError(e.StackTrace);
                return false;
            }
        }
    }
}
