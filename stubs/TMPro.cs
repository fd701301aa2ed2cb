// Stand-in for TextMeshPro (TMPro), Unity's text package, which is not on this machine: a text on the
// UI with its size; its GameObject gets a RectTransform, as a UI object has in Unity.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public float fontSize = 36f;

        void Awake() => gameObject.AddComponent<RectTransform>();
    }
}
