// Stand-in for TextMeshPro: a text component holding its text, and an input field whose focus a host sets.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TMP_InputField : MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}
