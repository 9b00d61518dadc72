// Part of the Unity engine stand-in for BrasaVia: UnityEngine.InputSystem.UI.InputSystemUIInputModule (Input System UI module).
// It sits on the EventSystem and dispatches nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule { }
}
