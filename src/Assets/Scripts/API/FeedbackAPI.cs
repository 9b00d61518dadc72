using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace BrasaVia.API
{
    /// <summary>Sendet Feedback und Bug-Reports an den Server (PlayerPrefs sc_auth_url): POST /feedback, /bug-reports.</summary>
    public static class FeedbackAPI
    {
        private static string BaseUrl => PlayerPrefs.GetString("sc_auth_url", "https://api.brasavia.example");

        public static Task<bool> SendFeedbackAsync(FeedbackData data) => PostAsync("/feedback", data);

        public static Task<bool> SendBugReportAsync(BugReportData data) => PostAsync("/bug-reports", data);

        private static async Task<bool> PostAsync(string path, object data)
        {
            using var req = new UnityWebRequest(BaseUrl + path, "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(data)));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 10;
            await req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) return true;
            Debug.LogWarning($"[FeedbackAPI] {path} fehlgeschlagen: {req.error}");
            return false;
        }
    }
}
