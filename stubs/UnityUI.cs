// Stand-in for Unity's UI package (UnityEngine.UI, UnityEngine.UIElements) and TextMeshPro (TMPro):
// buttons that a click invokes, and texts and input fields that hold their text.
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public bool interactable = true;

        public UnityEvent onClick { get; } = new UnityEvent();

        public void Click()
        {
            if (gameObject.activeInHierarchy && interactable)
                onClick.Invoke();
        }
    }
}

namespace UnityEngine.UIElements
{
}

namespace TMPro
{
    public class TMP_Text : Component
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Component
    {
        public string text = "";

        public UnityEvent onEndEdit { get; } = new UnityEvent();
    }
}
