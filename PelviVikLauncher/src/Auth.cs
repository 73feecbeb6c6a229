/*
 * Holds plain data for a sign-in flow and a game launch, and turns a DiscordSession into a saved
 * string and back. Protect serializes the session to JSON, encrypts its UTF-8 bytes with Windows
 * DPAPI and Base64-encodes the result. Unprotect reverses those steps and returns null instead of
 * throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SelviRo
{
    public class AuthFlow
    {
        public string RequestId;
        public string PollSecret;
        public string BrowserUrl;
    }

    /// <summary>
    /// Every public field, Pending included, goes into the saved JSON.
    /// </summary>
    public class DiscordSession
    {
        public string SessionToken;
        public string DiscordId;
        public string Username;
        public bool Pending;
    }

    public class LaunchTicket
    {
        public string Ticket;
        public string Nickname;
        public string DiscordId;
    }

    public class AuthHealth
    {
        public bool Ready;
        public string ClientId;
        public string IdentityProvider;
    }

    public class GamePresence
    {
        public bool InGame;
        public long? PlayMinutes;
        public string Activity;
    }

    public static class SavedDiscordSession
    {
        public static string Protect(DiscordSession session)
        {
            // An empty string, not null, means there is nothing to save.
            if (session == null || string.IsNullOrWhiteSpace(session.SessionToken)) return "";
            var json = new JavaScriptSerializer().Serialize(session);
            // CurrentUser scope means only the same Windows account can decrypt this value later.
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public static DiscordSession Unprotect(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Bad Base64, a failed decrypt or a parse error all reach the catch and yield null.
            try
            {
                var protectedBytes = Convert.FromBase64String(value);
                var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
                var session = Json.Parse<DiscordSession>(json);
                // A session saved with a token but no DiscordId passes Protect, yet reads back as
                // null here.
                return session != null && !string.IsNullOrWhiteSpace(session.SessionToken) && !string.IsNullOrWhiteSpace(session.DiscordId) ? session : null;
            }
            catch { return null; }
        }
    }
}
