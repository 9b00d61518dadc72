using System;

namespace BrasaVia.Auth
{
    /// <summary>Anmelde-Daten vom Server.</summary>
    [Serializable]
    public class LoginData
    {
        public string token;
        public int userId;
        public string username;
        public bool tutorialDone;
        public string lastSector;
    }

    /// <summary>Ergebnis eines Auth-Aufrufs; Error ist die Meldung für den Spieler.</summary>
    public class AuthResult
    {
        public bool Success;
        public string Error;
        public LoginData Data;
        public string HomeSector;
    }
}
