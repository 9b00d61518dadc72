// Unity engine stand-in for BrasaVia: Input System actions, action maps, action assets and bindings (paths and
// overrides). Actions are built in code, as the editor would hand them over (AddActionMap, AddAction, AddBinding,
// AddCompositeBinding); a binding's id is derived from map, action, index and path, so that saved overrides fit
// an asset built again the same way.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>One binding of an action: its path and the override that replaces it at run time.</summary>
    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public Guid id { get; set; }

        public InputBinding(string path, string action = null, string groups = null, string processors = null,
                            string interactions = null, string name = null) : this()
        {
            this.path = path;
            this.action = action;
            this.groups = groups;
            this.processors = processors;
            this.interactions = interactions;
            this.name = name;
        }

        public string effectivePath => overridePath ?? path;
        /// <summary>
        /// Only overridePath counts here. Unity's hasOverrides is also true when interactions or
        /// processors are overridden, and this stub has no fields for those.
        /// </summary>
        public bool hasOverrides => overridePath != null;

        public override string ToString()
            => (string.IsNullOrEmpty(action) ? "" : action + ":") + (isComposite ? name : effectivePath);
    }

    /// <summary>What InputActionAsset and InputActionMap share for the override helpers.</summary>
    public interface IInputActionCollection2 : IEnumerable<InputAction>
    {
        IEnumerable<InputBinding> bindings { get; }
        InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false);
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> _bindings = new List<InputBinding>();
        internal InputActionMap _map;
        private bool _enabled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
                           string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name ?? "";
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) this.AddBinding(binding, interactions, processors);
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionMap actionMap => _map;
        public IReadOnlyList<InputBinding> bindings => _bindings.ToList();

        public bool enabled => _enabled;
        public void Enable() => _enabled = true;
        public void Disable() => _enabled = false;

        internal string FullName => _map == null ? name : _map.name + "/" + name;

        internal void SetBinding(int index, InputBinding binding)
        {
            if (index < 0 || index >= _bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(index), $"Binding index {index} is out of range of action '{this}' with {_bindings.Count} bindings");
            _bindings[index] = binding;
        }

        internal InputBinding AddBindingInternal(InputBinding binding)
        {
            binding.action = name;
            if (binding.id == Guid.Empty)
                binding.id = StableId($"{_map?.name}/{name}/{_bindings.Count}/{binding.path}/{binding.name}");
            _bindings.Add(binding);
            return binding;
        }

        private static Guid StableId(string text)
        {
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public override string ToString() => FullName + (_bindings.Count > 0 ? "[" + string.Join(",", _bindings.Where(b => !b.isComposite).Select(b => b.effectivePath)) + "]" : "");
    }

    public sealed class InputActionMap : IInputActionCollection2
    {
        internal readonly List<InputAction> _actions = new List<InputAction>();
        internal InputActionAsset _asset;

        public InputActionMap(string name = null) { this.name = name ?? ""; }

        public string name { get; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionAsset asset => _asset;
        public IReadOnlyList<InputAction> actions => _actions;
        public IEnumerable<InputBinding> bindings => _actions.SelectMany(a => a._bindings);
        /// <summary>
        /// True only when the map has actions and every one of them is enabled. Unity's
        /// InputActionMap.enabled is true as soon as any action in the map is enabled.
        /// </summary>
        public bool enabled => _actions.Count > 0 && _actions.All(a => a.enabled);

        public void Enable() { foreach (var a in _actions) a.Enable(); }
        public void Disable() { foreach (var a in _actions) a.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = _actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)
                                                     || a.id.ToString() == actionNameOrId?.Trim('{', '}'));
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return found;
        }

        public InputAction this[string actionNameOrId]
            => FindAction(actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}' in map '{name}'");

        public IEnumerator<InputAction> GetEnumerator() => _actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => _asset == null ? name : $"{_asset.name}:{name}";
    }

    /// <summary>The .inputactions asset: a set of action maps.</summary>
    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {
        internal readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => _maps;
        public IEnumerable<InputBinding> bindings => _maps.SelectMany(m => m.bindings);
        /// <summary>
        /// True only when the asset has maps and each map is enabled by the all-actions rule above.
        /// Unity reports an asset as enabled when any of its actions is enabled.
        /// </summary>
        public bool enabled => _maps.Count > 0 && _maps.All(m => m.enabled);

        public void Enable() { foreach (var m in _maps) m.Enable(); }
        public void Disable() { foreach (var m in _maps) m.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = _maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase)
                                                  || m.id.ToString() == nameOrId?.Trim('{', '}'));
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'", nameof(nameOrId));
            return found;
        }

        /// <summary>"Map/Action", an action name (first map that has it) or an action id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            if (actionNameOrId != null)
            {
                int slash = actionNameOrId.IndexOf('/');
                if (slash > 0)
                    found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
                else
                    found = _maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            }
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }

        public InputAction this[string actionNameOrId]
            => FindAction(actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}' in '{name}'");

        public IEnumerator<InputAction> GetEnumerator() => _maps.SelectMany(m => m._actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Building actions in code, as the editor's asset would hand them over.</summary>
    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// A null or empty name is accepted here and becomes "". Unity's AddActionMap throws for a
        /// null or empty name.
        /// </summary>
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (asset == null) throw new ArgumentNullException(nameof(asset));
            if (asset.FindActionMap(name) != null)
                throw new InvalidOperationException($"An action map called '{name}' already exists in the asset");
            var map = new InputActionMap(name) { _asset = asset };
            asset._maps.Add(map);
            return map;
        }

        /// <summary>
        /// A null or empty name is accepted here and becomes "", and actions can be added to a map
        /// that is enabled. Unity's AddAction throws in both cases.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default,
                                            string binding = null, string interactions = null, string processors = null,
                                            string groups = null, string expectedControlLayout = null)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (map.FindAction(name) != null)
                throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{map.name}'");
            var action = new InputAction(name, type, expectedControlType: expectedControlLayout) { _map = map };
            map._actions.Add(action);
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding, interactions, processors, groups);
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null,
                                               string processors = null, string groups = null)
        {
            action.AddBindingInternal(new InputBinding(path, null, groups, processors, interactions));
            return new BindingSyntax(action, action._bindings.Count - 1);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite,
                                                          string interactions = null, string processors = null)
        {
            action.AddBindingInternal(new InputBinding(composite, null, null, processors, interactions, composite) { isComposite = true });
            return new CompositeSyntax(action, action._bindings.Count - 1);
        }

        public readonly struct BindingSyntax
        {
            private readonly InputAction _action;
            public BindingSyntax(InputAction action, int bindingIndex) { _action = action; this.bindingIndex = bindingIndex; }
            public int bindingIndex { get; }
            public InputBinding binding => _action._bindings[bindingIndex];

            public BindingSyntax WithName(string name) => Change((ref InputBinding b) => b.name = name);
            public BindingSyntax WithGroup(string group)
                => Change((ref InputBinding b) => b.groups = string.IsNullOrEmpty(b.groups) ? group : b.groups + ";" + group);

            private delegate void Setter(ref InputBinding b);
            private BindingSyntax Change(Setter set)
            {
                var b = _action._bindings[bindingIndex];
                set(ref b);
                _action._bindings[bindingIndex] = b;
                return this;
            }
        }

        public readonly struct CompositeSyntax
        {
            private readonly InputAction _action;
            public CompositeSyntax(InputAction action, int bindingIndex) { _action = action; this.bindingIndex = bindingIndex; }
            public int bindingIndex { get; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                _action.AddBindingInternal(new InputBinding(binding, null, groups, processors, null, name) { isPartOfComposite = true });
                return this;
            }
        }
    }
}
