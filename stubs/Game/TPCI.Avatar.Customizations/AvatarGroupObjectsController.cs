// Stand-in for the game's AvatarGroupObjectsController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.Avatar.Customizations
{
    public class AvatarGroupObjectsController : MonoBehaviour
    {
        private GameObject _faceSelectorGameObject;
        private GameObject _glassesSelectorGameObject;
        private Dictionary<ColorGroupID, ColorGroupObjects> _colorGroupObjectDict = new Dictionary<ColorGroupID, ColorGroupObjects>();
        private Button _closeListButton;
        private Slider _colorHairSlider;
        private Slider _lensesColorSlider;
        private Slider _lensesAlphaSlider;
        private Slider _framesColorSlider;
    }
}
