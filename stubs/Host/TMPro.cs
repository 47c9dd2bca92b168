// Stand-in for TextMeshPro's text widget, which shows a sign's label.
namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; } = "";
    }
}
