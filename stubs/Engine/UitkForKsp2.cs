// Stand-in for UitkForKsp2, the UI library mod: it supplies the KSP2 panel settings that mod
// windows use (found by name, "Kerbal", by the main-menu fallback overlay).
using UnityEngine.UIElements;

namespace UitkForKsp2
{
    public static class Configuration
    {
        private static PanelSettings _panelSettings;
        public static PanelSettings PanelSettings =>
            _panelSettings ?? (_panelSettings = new PanelSettings { name = "KerbalUIPanelSettings" });
    }
}
