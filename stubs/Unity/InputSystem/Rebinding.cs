// Unity engine stand-in for BrasaVia: Input System binding overrides, their JSON, interactive rebinding and
// control paths ("<Keyboard>/f", "<Gamepad>/buttonSouth"). An interactive rebinding completes with the next
// button pressed (ButtonControl.Press), unless that control is excluded or is the cancel control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        // ── Overrides ────────────────────────────────────────────────────────
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var b = Binding(action, bindingIndex);
            b.overridePath = path;
            action.SetBinding(bindingIndex, b);
        }

        /// <summary>Overrides every binding of the action (or those in the given group or with the given path).</summary>
        public static void ApplyBindingOverride(this InputAction action, string newPath, string group = null, string path = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (int i = 0; i < action._bindings.Count; i++)
            {
                var b = action._bindings[i];
                if (b.isComposite) continue;
                if (group != null && !(b.groups ?? "").Split(';').Contains(group, StringComparer.OrdinalIgnoreCase)) continue;
                if (path != null && !string.Equals(b.path, path, StringComparison.OrdinalIgnoreCase)) continue;
                b.overridePath = newPath;
                action.SetBinding(i, b);
            }
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var b = Binding(action, bindingIndex);
            b.overridePath = null;
            action.SetBinding(bindingIndex, b);
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (int i = 0; i < action._bindings.Count; i++) action.RemoveBindingOverride(i);
        }

        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            foreach (var a in actions.ToList()) a.RemoveAllBindingOverrides();
        }

        private static InputBinding Binding(InputAction action, int bindingIndex)
        {
            if (bindingIndex < 0 || bindingIndex >= action._bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex),
                    $"Binding index {bindingIndex} is out of range of action '{action}' with {action._bindings.Count} bindings");
            return action._bindings[bindingIndex];
        }

        // ── Overrides as JSON ────────────────────────────────────────────────
        // {"bindings":[{"action":"Map/Action","id":"…","path":"<Keyboard>/f","interactions":"","processors":""}]}
        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            var list = new JArray();
            foreach (var action in actions)
                foreach (var b in action._bindings)
                    if (b.hasOverrides)
                        list.Add(new JObject
                        {
                            ["action"] = action.FullName,
                            ["id"] = b.id.ToString(),
                            ["path"] = b.overridePath,
                            ["interactions"] = "",
                            ["processors"] = ""
                        });
            return new JObject { ["bindings"] = list }.ToString(Formatting.None);
        }

        public static string SaveBindingOverridesAsJson(this InputAction action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var list = new JArray();
            foreach (var b in action._bindings)
                if (b.hasOverrides)
                    list.Add(new JObject { ["action"] = action.FullName, ["id"] = b.id.ToString(), ["path"] = b.overridePath, ["interactions"] = "", ["processors"] = "" });
            return new JObject { ["bindings"] = list }.ToString(Formatting.None);
        }

        public static void LoadBindingOverridesFromJson(this IInputActionCollection2 actions, string json, bool removeExisting = true)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            if (removeExisting) actions.RemoveAllBindingOverrides();
            Load(actions.ToList(), json);
        }

        public static void LoadBindingOverridesFromJson(this InputAction action, string json, bool removeExisting = true)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (removeExisting) action.RemoveAllBindingOverrides();
            Load(new List<InputAction> { action }, json);
        }

        private static void Load(List<InputAction> actions, string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            var root = JObject.Parse(json);
            if (!(root["bindings"] is JArray list)) return;
            foreach (var entry in list.OfType<JObject>())
            {
                string actionName = (string)entry["action"];
                string idText = (string)entry["id"];
                string path = (string)entry["path"];
                Guid.TryParse(idText, out Guid id);
                bool applied = false;
                foreach (var action in actions)
                {
                    for (int i = 0; i < action._bindings.Count && !applied; i++)
                    {
                        if (action._bindings[i].id != id || id == Guid.Empty) continue;
                        action.ApplyBindingOverride(i, path);
                        applied = true;
                    }
                    if (applied) break;
                }
                if (applied || string.IsNullOrEmpty(actionName)) continue;
                // No such id: the override goes to the action's first binding, as far as it is named
                var target = actions.FirstOrDefault(a => string.Equals(a.FullName, actionName, StringComparison.OrdinalIgnoreCase))
                             ?? actions.FirstOrDefault(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
                int index = target?._bindings.FindIndex(b => !b.isComposite) ?? -1;
                if (index >= 0) target.ApplyBindingOverride(index, path);
            }
        }

        // ── Interactive rebinding ────────────────────────────────────────────
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            // Unity's version also adds default exclusions such as pointer position and delta,
            // waits briefly for a better match and suppresses the matching events. Here the
            // operation is shaped only by the calls made on it.
            if (action == null) throw new ArgumentNullException(nameof(action));
            var op = new RebindingOperation().WithAction(action);
            if (bindingIndex >= 0) op.WithTargetBinding(bindingIndex);
            return op;
        }

        /// <summary>Waits for the next control pressed and makes its path the binding's override.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            private readonly List<string> _excluded = new List<string>();
            private readonly List<string> _cancelPaths = new List<string>();
            private int _bindingIndex = -1;
            private Action<RebindingOperation> _onComplete, _onCancel;
            private bool _listening;

            public InputAction action { get; private set; }
            public InputControl selectedControl { get; private set; }
            public string expectedControlType { get; private set; }
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithAction(InputAction action)
            {
                ThrowIfStarted();
                this.action = action;
                return this;
            }

            public RebindingOperation WithTargetBinding(int bindingIndex)
            {
                if (bindingIndex < 0) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
                if (action != null && bindingIndex >= action._bindings.Count)
                    throw new ArgumentOutOfRangeException(nameof(bindingIndex),
                        $"Binding index {bindingIndex} is out of range of action '{action}' with {action._bindings.Count} bindings");
                _bindingIndex = bindingIndex;
                return this;
            }

            public RebindingOperation WithControlsExcluding(string path)
            {
                if (!string.IsNullOrEmpty(path)) _excluded.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                if (!string.IsNullOrEmpty(binding)) _cancelPaths.Add(binding);
                return this;
            }

            public RebindingOperation WithExpectedControlType(string layoutName)
            {
                expectedControlType = layoutName;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (started) return this;
                if (action == null) throw new InvalidOperationException("Must set action to rebind (WithAction) before starting the rebind operation");
                if (action.enabled) throw new InvalidOperationException($"Cannot rebind action '{action}' while it is enabled");
                started = true;
                completed = canceled = false;
                selectedControl = null;
                Listen(true);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                Listen(false);
                _onCancel?.Invoke(this);
            }

            public void Dispose()
            {
                Listen(false);
                started = false;
            }

            private void ThrowIfStarted()
            {
                if (started && !completed && !canceled) throw new InvalidOperationException("Rebind operation is already started");
            }

            private void Listen(bool on)
            {
                if (on == _listening) return;
                _listening = on;
                if (on) InputSystem.ButtonPressed += OnButtonPressed;
                else InputSystem.ButtonPressed -= OnButtonPressed;
            }

            /// <summary>
            /// Only button presses reach this handler, because ButtonControl.Press raises the event
            /// and Vector2Control.Set does not. Sticks, the dpad and mouse motion can therefore
            /// never be picked here, whereas Unity's rebinding also takes actuated axis and vector
            /// controls.
            /// </summary>
            private void OnButtonPressed(InputControl control)
            {
                if (!started || completed || canceled || control?.device == null) return;
                if (control.name == "anyKey") return;   // synthetic, never bound by a rebind
                if (_cancelPaths.Any(p => InputControlPath.Matches(p, control))) { Cancel(); return; }
                if (_excluded.Any(p => InputControlPath.MatchesPrefix(p, control))) return;
                // Only the layout name "Button" filters controls in this stub; any other expected
                // type lets every button through. Unity checks the control against whatever layout
                // is named, such as "Vector2" or "Axis".
                if (!string.IsNullOrEmpty(expectedControlType)
                    && string.Equals(expectedControlType, "Button", StringComparison.OrdinalIgnoreCase) && !(control is ButtonControl)) return;

                selectedControl = control;
                int index = _bindingIndex >= 0 ? _bindingIndex : action._bindings.FindIndex(b => !b.isComposite);
                string path = InputControlPath.ForControl(control);
                if (index >= 0) action.ApplyBindingOverride(index, path);
                else action.AddBindingInternal(new InputBinding(path) { overridePath = path });
                completed = true;
                Listen(false);
                _onComplete?.Invoke(this);
            }
        }
    }

    /// <summary>Control paths in Unity's syntax: "&lt;Layout&gt;/control[/child]".</summary>
    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 << 1, UseShortNames = 1 << 2 }

        public const char Separator = '/';

        /// <summary>
        /// UseShortNames and the control argument are ignored here. Unity uses them to produce
        /// short names and device-specific display names.
        /// </summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
                                                   InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var parts = path.Split(Separator).Where(p => p.Length > 0).ToList();
            if (parts.Count == 0) return "";
            string device = null;
            if (parts[0].StartsWith("<") || parts[0] == "*" || (path.StartsWith("/") && parts.Count > 1))
            {
                device = parts[0].Trim('<', '>');
                parts.RemoveAt(0);
            }
            string controls = string.Join("/", parts.Select(Words));
            if (device == null) return controls;
            if (controls.Length == 0) return Words(device);
            if ((options & HumanReadableStringOptions.OmitDevice) != 0) return controls;
            return $"{controls} [{(device == "*" ? "Any" : Words(device))}]";
        }

        /// <summary>"leftShift" → "Left Shift", "buttonSouth" → "Button South", "{Submit}" → "Submit".</summary>
        private static string Words(string name)
        {
            name = name.Trim('{', '}', '<', '>');
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i == 0) { sb.Append(char.ToUpperInvariant(c)); continue; }
                char prev = name[i - 1];
                if (char.IsUpper(c) && !char.IsUpper(prev)) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The path by which a binding names the control: "&lt;Keyboard&gt;/f", "&lt;Gamepad&gt;/buttonSouth".</summary>
        internal static string ForControl(InputControl control)
            => control.device == null || control is InputDevice ? $"<{Layout(control as InputDevice ?? control.device)}>"
                                                                 : $"<{Layout(control.device)}>/{control.name}";

        /// <summary>The device's generic layout: the stand-in device class just below InputDevice.</summary>
        internal static string Layout(InputDevice device)
        {
            var t = device.GetType();
            while (t.BaseType != null && t.BaseType != typeof(InputDevice)) t = t.BaseType;
            return t.Name;
        }

        public static bool Matches(string expected, InputControl control) => Match(expected, control, prefix: false);
        public static bool MatchesPrefix(string expected, InputControl control) => Match(expected, control, prefix: true);

        /// <summary>
        /// Only a whole "*" component counts as a wildcard, and device parts compare by class name
        /// or device name. Unity's path matching also accepts partial wildcards such as "touch*",
        /// usages in braces and other path features.
        /// </summary>
        private static bool Match(string pattern, InputControl control, bool prefix)
        {
            if (string.IsNullOrEmpty(pattern) || control == null) return false;
            var want = pattern.Split(Separator).Where(p => p.Length > 0).ToArray();
            var device = control as InputDevice ?? control.device;
            if (device == null || want.Length == 0) return false;
            var have = control is InputDevice ? new string[0] : control.name.Split(Separator);
            if (!DeviceMatches(want[0], device)) return false;
            if (want.Length - 1 > have.Length) return false;
            if (!prefix && want.Length - 1 != have.Length) return false;
            for (int i = 1; i < want.Length; i++)
                if (want[i] != "*" && !string.Equals(want[i], have[i - 1], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private static bool DeviceMatches(string part, InputDevice device)
        {
            if (part == "*") return true;
            if (part.StartsWith("<") && part.EndsWith(">"))
            {
                string layout = part.Substring(1, part.Length - 2);
                for (var t = device.GetType(); t != null && t != typeof(InputDevice); t = t.BaseType)
                    if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            return string.Equals(part, device.name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
