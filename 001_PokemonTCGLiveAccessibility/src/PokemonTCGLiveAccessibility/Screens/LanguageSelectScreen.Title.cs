using System.Linq;
using TMPro;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    internal sealed partial class LanguageSelectScreen
    {
        // The title is the largest visible text outside the language buttons; null when the
        // picker shows no such text, so callers fall back to Name.
        private static string ReadTitleText(LanguageSelect ls)
        {
            TMP_Text title = ls.GetComponentsInChildren<TMP_Text>(false)
                .Where(delegate (TMP_Text t) { return !string.IsNullOrWhiteSpace(t.text) && t.GetComponentInParent<Selectable>() == null; })
                .OrderByDescending(delegate (TMP_Text t) { return t.fontSize; })
                .FirstOrDefault();
            return title != null ? title.text.Trim() : null;
        }
    }
}
