// Stand-in for the game's updater screen (TPCI.Updater): the updater's progress and the UpdaterComponent with its serialized fields.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.Updater
{
    /// <summary>The running update; the game creates one and moves Progress from 0 to 1 as it downloads.</summary>
    public class Updater
    {
        public static Updater Instance { get; private set; }
        public float Progress { get; set; }

        public Updater() { Instance = this; }
    }
}

namespace TPCI.Updater.Components
{
    /// <summary>The updater screen; its fields are filled by the scene (Unity's serializer).</summary>
    public class UpdaterComponent : MonoBehaviour
    {
        private Component statusLocText;
        private UpdaterMeterController meterController;
        private Button playButton;
        private Button retryButton;
        private Button supportButton;
        private UpdaterErrorPopup errorPopup;
        private ReleaseNotesView releaseNotesView;
    }

    public class UpdaterMeterController : MonoBehaviour
    {
        private Component progressLocText;
    }

    public class UpdaterErrorPopup : MonoBehaviour { }

    public class ReleaseNotesView : MonoBehaviour
    {
        private Button releaseNotesButton;
        private Transform contentTransform;
        private TMP_Text versionText;
        private TMP_Text dateText;
        private bool isReleasePanelOpen;

        /// <summary>The release notes button's onClick target: opens or closes the panel.</summary>
        public void ToggleReleasePanel() => isReleasePanelOpen = !isReleasePanelOpen;
    }
}
