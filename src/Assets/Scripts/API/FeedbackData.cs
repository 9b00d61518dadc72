using System;

namespace BrasaVia.API
{
    [Serializable]
    public class FeedbackData
    {
        public int user_id;
        public string username;
        public string category;
        public string subject;
        public string message;
        public string game_version;
    }
}
