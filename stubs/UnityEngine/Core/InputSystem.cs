// Stand-in for Unity's Input System package (UnityEngine.InputSystem, not available here): PlayerInput with
// its action asset, maps and actions found by name. No device is attached, so no action is ever pressed.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // "Map/Action" names an action of one map; a plain name is looked up in every map.
            int slash = actionNameOrId.IndexOf('/');
            foreach (var m in maps)
            {
                if (slash >= 0 && !string.Equals(m.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase)) continue;
                var a = m.FindAction(slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId);
                if (a != null) return a;
            }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'");
            return null;
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();
        public string name { get; }
        public InputAction FindAction(string actionNameOrId) => list.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class InputAction
    {
        public string name { get; }
        public bool WasPressedThisFrame() => false;
    }
}

namespace UnityEngine.InputSystem.HID
{
    // src imports this namespace only; the device class gives it a type.
    public class HID { }
}
