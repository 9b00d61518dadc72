// Unity engine stand-in for BrasaVia: UI Toolkit — a UIDocument with a tree of named visual elements.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        public string name { get; set; }
        public void Add(VisualElement child) => _children.Add(child);

        /// <summary>First element of type T with the given name (any name if null) in this tree.</summary>
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T self && (name == null || this.name == name)) return self;
            return _children.Select(c => c.Q<T>(name)).FirstOrDefault(found => found != null);
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement { }

    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new VisualElement();
    }
}
