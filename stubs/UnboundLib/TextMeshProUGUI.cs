// Stand-in for TextMesh Pro (shipped with UnboundLib's menus): a text component holding its string and size.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
        public float fontSize;
    }
}
