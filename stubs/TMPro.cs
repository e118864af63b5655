// Stand-in for TextMeshPro: a UI label that holds its text. Nothing is drawn.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text { get; set; } = "";
    }
}
