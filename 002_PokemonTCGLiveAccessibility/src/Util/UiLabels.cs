/*
 * Both lookups return null for every input, whether a GameObject name or a Selectable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Util
{
    internal static class UiLabels
    {
        public static string Friendly(string goName)
        {
            return null;
        }

        public static string Describe(Selectable s)
        {
            return null;
        }
    }
}
