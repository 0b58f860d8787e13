// Stand-in for TextMeshPro (TMPro): text components that keep their values and draw nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public enum TextAlignmentOptions { Center = 514, Left = 513 }
	public enum FontStyles { Normal = 0, Bold = 1 }

	public class TMP_FontAsset : Object { }

	public class TMP_Text : Graphic
	{
		public string text = "";
		public TMP_FontAsset font;
		public float fontSize = 36f, characterSpacing;
		public TextAlignmentOptions alignment;
		public FontStyles fontStyle;
		public bool enableWordWrapping = true;
	}

	public class TextMeshProUGUI : TMP_Text { }
	public class TextMeshPro : TMP_Text { }
}
