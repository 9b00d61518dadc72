/*
 * Serializable headline-and-body pair for one news entry.
 */
using System;

namespace BrasaVia.UI
{
    [Serializable]
    public class NewsItemData
    {
        public string headline;
        public string body;
    }
}
