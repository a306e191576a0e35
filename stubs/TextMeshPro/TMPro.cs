// Stand-in for TextMeshPro: a UI text graphic that keeps its text.
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
    }
}
