// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard the host
// presses keys on, the project-wide input actions, the after-update event, and the UI input module.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // The key names are what the config file stores, so this is a full keyboard.
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public static class InputSystem
    {
        public static event Action? onAfterUpdate;

        // The project-wide actions. The host adds the game's actions with AddActionMap/AddAction.
        public static InputActionAsset? actions { get; set; } = new();

        // One input update. Key state changes as soon as the host presses a key, so this only
        // tells listeners the update is over; UnityHost.Frame calls it once per frame.
        public static void Update() => onAfterUpdate?.Invoke();
    }

    public sealed class InputActionAsset
    {
        private readonly List<InputActionMap> maps = new();

        public IReadOnlyList<InputActionMap> actionMaps => maps;

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            maps.Add(map);
            return map;
        }

        // Takes "Action" or "Map/Action", ignoring case.
        public InputAction? FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var slash = actionNameOrId.IndexOf('/');
            var mapName = slash < 0 ? null : actionNameOrId[..slash];
            var actionName = actionNameOrId[(slash + 1)..];
            var found = maps.Where(map => mapName == null || string.Equals(map.name, mapName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(map => map.actions)
                .FirstOrDefault(action => string.Equals(action.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in the asset.", nameof(actionNameOrId));
            return found;
        }
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> list = new();

        public InputActionMap(string? name = null) => this.name = name ?? "";

        public string name { get; }

        public IReadOnlyList<InputAction> actions => list;

        public InputAction AddAction(string name)
        {
            var action = new InputAction(name);
            list.Add(action);
            return action;
        }
    }

    // A new action starts disabled, as in the Input System.
    public sealed class InputAction
    {
        public InputAction(string? name = null) => this.name = name ?? "";

        public string name { get; }

        public bool enabled { get; private set; }

        public void Enable() => enabled = true;

        public void Disable() => enabled = false;
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = Enum.GetValues<Key>().Where(key => key != Key.None).ToDictionary(key => key, key => new KeyControl(key));

        // There is always a keyboard, so the host can press keys at any time.
        public static Keyboard current { get; } = new();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var control) ? control : throw new ArgumentOutOfRangeException(nameof(key));

        public KeyControl escapeKey => this[Key.Escape];

        // Host side: a player pressing and letting go of a key.
        public void Press(Key key) => this[key].isPressed = true;

        public void Release(Key key) => this[key].isPressed = false;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        internal KeyControl(Key key) => keyCode = key;

        public Key keyCode { get; }

        public bool isPressed { get; internal set; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionAsset? actionsAsset { get; private set; }

        // Gives the module its own UI action map, as the package's default UI actions do.
        public void AssignDefaultActions()
        {
            var asset = new InputActionAsset();
            var map = asset.AddActionMap("UI");
            foreach (var name in new[] { "Navigate", "Submit", "Cancel", "Point", "Click", "ScrollWheel" }) map.AddAction(name);
            actionsAsset = asset;
        }
    }
}
