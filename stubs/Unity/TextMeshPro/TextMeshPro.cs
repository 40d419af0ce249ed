// Stand-in for TextMesh Pro (TMPro): TextMeshProUGUI as a text holder on the uGUI graphic, and TMP_FontAsset as
// the font the game's font settings refer to. Nothing is laid out or drawn; the values set are kept. The game's own
// TMPro files (enums, interfaces) stay in the game's project and are not declared here.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TextMeshProUGUI : MaskableGraphic
    {
        [SerializeField] private string m_text = "";

        public string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        /// <summary>The alpha of the text's color.</summary>
        public float alpha
        {
            get { return color.a; }
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>Sets the text with each {0} replaced by the value; {0:N} gives it N decimals, {0} none.</summary>
        public void SetText(string sourceText, float arg0)
        {
            if (sourceText == null)
            {
                text = "";
                return;
            }
            var result = new StringBuilder();
            int i = 0;
            while (i < sourceText.Length)
            {
                int close = sourceText.IndexOf('}', i);
                if (sourceText[i] == '{' && close > i && TryFormat(sourceText.Substring(i + 1, close - i - 1), arg0, result))
                {
                    i = close + 1;
                    continue;
                }
                result.Append(sourceText[i]);
                i++;
            }
            text = result.ToString();
        }

        private static bool TryFormat(string field, float value, StringBuilder result)
        {
            int decimals = 0;
            int colon = field.IndexOf(':');
            string index = colon < 0 ? field : field.Substring(0, colon);
            if (index != "0") return false;
            if (colon >= 0 && !int.TryParse(field.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out decimals)) return false;
            result.Append(Math.Round(value, Math.Min(decimals, 15), MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.InvariantCulture));
            return true;
        }
    }
}
