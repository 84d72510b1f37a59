// Stand-in for Unity's Input System (UnityEngine.InputSystem): an action raises started when it is pressed.
using System;

namespace UnityEngine.InputSystem
{
    public class InputActionReference
    {
        public InputAction action = new InputAction();
    }

    public class InputAction
    {
        public event Action<CallbackContext> started;

        public void Press()
        {
            started?.Invoke(new CallbackContext());
        }

        public struct CallbackContext
        {
        }
    }
}
