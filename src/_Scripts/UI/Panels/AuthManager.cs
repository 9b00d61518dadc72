/*
 * Static client for the auth server. Each public call packs its arguments into a JSON body and
 * goes through PostAsync, which sends it with a 10-second timeout and an optional bearer token and
 * turns the reply into an AuthResult. Only login and faction selection read the success body, as
 * LoginData or a home sector. The other calls return only success or an error.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace BrasaVia.Auth
{
    /// <summary>
    /// Login, Registrierung, Logout, Passwort-Reset und Fraktionswahl gegen den Auth-Server
    /// (PlayerPrefs sc_auth_url): POST /auth/login, /auth/register, /auth/logout,
    /// /auth/password-reset und /api/player/faction.
    /// </summary>
    public static class AuthManager
    {
        /// <summary>
        /// A server address stored in PlayerPrefs overrides the built-in default.
        /// </summary>
        private static string BaseUrl => PlayerPrefs.GetString("sc_auth_url", "https://api.brasavia.example");

        [Serializable] private class LoginRequest { public string username; public string password; }
        [Serializable] private class RegisterRequest { public string username; public string email; public string password; public int factionId; }
        [Serializable] private class ResetRequest { public string email; }
        [Serializable] private class FactionRequest { public int factionId; }
        [Serializable] private class ServerReply { public string error; public string homeSector; }

        public static async Task<AuthResult> LoginAsync(string username, string password)
        {
            var (result, json) = await PostAsync("/auth/login", new LoginRequest { username = username, password = password }, null);
            // The body is parsed into LoginData only on success, so a failed login leaves Data
            // null.
            if (result.Success) result.Data = JsonUtility.FromJson<LoginData>(json);
            return result;
        }

        public static async Task<AuthResult> RegisterAsync(string username, string email, string password, int factionId)
            => (await PostAsync("/auth/register",
                new RegisterRequest { username = username, email = email, password = password, factionId = factionId }, null)).Item1;

        /// <summary>
        /// The outcome is discarded, and an empty JSON object is sent as the body.
        /// </summary>
        public static Task LogoutAsync(string token) => PostAsync("/auth/logout", null, token);

        public static async Task<AuthResult> RequestPasswordResetAsync(string email)
            => (await PostAsync("/auth/password-reset", new ResetRequest { email = email }, null)).Item1;

        public static async Task<AuthResult> SetFactionAsync(string token, int factionId)
        {
            var (result, json) = await PostAsync("/api/player/faction", new FactionRequest { factionId = factionId }, token);
            if (result.Success) result.HomeSector = JsonUtility.FromJson<ServerReply>(json)?.homeSector;
            return result;
        }

        private static async Task<(AuthResult, string)> PostAsync(string path, object body, string token)
        {
            using var req = new UnityWebRequest(BaseUrl + path, "POST");
            // A null body is sent as {} so the request always carries JSON.
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body != null ? JsonUtility.ToJson(body) : "{}"));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            if (!string.IsNullOrEmpty(token)) req.SetRequestHeader("Authorization", "Bearer " + token);
            req.timeout = 10;
            await req.SendWebRequest();

            string json = req.downloadHandler.text;
            if (req.result == UnityWebRequest.Result.Success) return (new AuthResult { Success = true }, json);

            // Connection and data-processing failures keep this generic message. Only HTTP error
            // statuses try the server's own message.
            string error = "Server nicht erreichbar.";
            if (req.result == UnityWebRequest.Result.ProtocolError)
            {
                // A body that is not valid JSON or has no error field falls back to the status
                // code, for example "Serverfehler (500).".
                try { error = JsonUtility.FromJson<ServerReply>(json)?.error; } catch (ArgumentException) { error = null; }
                if (string.IsNullOrEmpty(error)) error = $"Serverfehler ({req.responseCode}).";
            }
            Debug.LogWarning($"[AuthManager] {path} fehlgeschlagen: {error}");
            // The raw body is returned on failure too, though the callers here read it only on
            // success.
            return (new AuthResult { Success = false, Error = error }, json);
        }
    }
}
