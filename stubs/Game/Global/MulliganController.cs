// Stand-in for the game's MulliganController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
public class MulliganController : MonoBehaviour
{
    public class Mulligan
    {
        public List<string> cardEntityIds;
    }
}
