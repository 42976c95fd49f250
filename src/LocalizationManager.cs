/*
 * Serves text by key from a key=value table read once, on the first lookup, from Localization/
 * plus the system language; the font follows the same language.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Cloudstoy
{
    public class LocalizationManager : MonoBehaviour
    {
        Dictionary<string, string> localizedTexts;

        public string GetLocalizedValue(string key)
        {
            if (localizedTexts == null)
            {
                localizedTexts = new Dictionary<string, string>();
                var table = Resources.Load("Localization/" + Application.systemLanguage) as TextAsset;
                foreach (string line in table.text.Split('\n'))
                {
                    // Splits at the first '=' only, so 'a=b=c' gives key a and value b=c; lines
                    // without '=' are dropped, a repeated key keeps its last value, and only
                    // values are trimmed.
                    string[] pair = line.Split('=', 2);
                    if (pair.Length == 2)
                    {
                        localizedTexts[pair[0]] = pair[1].Trim();
                    }
                }
            }
            return localizedTexts[key];
        }

        public void SetTextStyle(Text text)
        {
            text.font = Resources.Load("Font/" + Application.systemLanguage) as Font;
        }
    }
}
