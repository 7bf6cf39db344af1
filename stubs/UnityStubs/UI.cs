// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): the fields
// the scripts read and write; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
        public bool interactable = true;
        public Image image => GetComponent<Image>();
    }

    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.black;
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public float fillAmount = 1f;
        public Material material;
    }

    public class InputField : MonoBehaviour
    {
        public enum ContentType { Standard, Password }
        public string text = "";
        public ContentType contentType;
        /// <summary>
        /// Empty here; Unity's version redraws the displayed label at once.
        /// </summary>
        public void ForceLabelUpdate() { }
    }

    public class Slider : MonoBehaviour
    {
        public float value;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A plain field: setting it fires no onValueChanged, unlike TMP_Dropdown.value.
        /// </summary>
        public int value;
    }
}
