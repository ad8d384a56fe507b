// Stand-in for the game's DailyQuestPanelParts (only what the mods use).
using UnityEngine;
public class DailyQuestPanelParts : MonoBehaviour
{
}
