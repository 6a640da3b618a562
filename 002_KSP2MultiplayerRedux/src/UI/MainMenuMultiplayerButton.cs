/*
 * Adds a multiplayer entry to the game's UI Toolkit main menu and opens the mod's multiplayer
 * window when it is clicked. Each frame, Update reads the game state and shows the hooked button
 * only on the main menu. At most every 0.6 s it calls TryInjectIntoStockMenu, which scans every
 * UIDocument for a single-player label and climbs to its menu row with FindMenuRow. It then reuses
 * a button already named BTN-KSP2MP-MainMenu, hooks a row mentioning multiplayer, or inserts a
 * styled clone after the row. Once four attempts since the last reset fail, BuildFallbackOverlay
 * adds an absolutely placed button on its own UIDocument, and LabelFromAnchor picks English or
 * Portuguese text.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Game;
using UitkForKsp2;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Object = UnityEngine.Object;

namespace KSP2MultiplayerRedux.UI
{
    /// <summary>
    /// Main menu -> Multiplayer.
    ///
    /// Looks for the stock single-player row in the game's UI documents.
    /// If the menu already has a multiplayer row, that row's Button is hooked;
    /// otherwise a styled copy of the anchor row is inserted right after it.
    /// The row is only visible while GameState==MainMenu. If injection keeps
    /// failing, a floating fallback button is built instead.
    /// </summary>
    public class MainMenuMultiplayerButton : MonoBehaviour
    {
        /// <summary>
        /// Lower-case substrings checked against lower-cased labels; FindTextElement returns the
        /// first element in tree order that contains any of them, so tree order decides the anchor,
        /// not the order of this array.
        /// </summary>
        private static readonly string[] SingleplayerNeedles =
        {
            "modo de um jogador", "single player", "singleplayer",
            "single-player", "campaign", "campanha", "um jogador",
            "one player"
        };

        /// <summary>
        /// Substrings that mark a menu row as a multiplayer entry, used both to detect such a row
        /// and to pick its Button.
        /// </summary>
        private static readonly string[] MultiplayerNeedles =
        {
            "modo de multijogador", "multiplayer", "multi-player", "multijogador"
        };

        /// <summary>
        /// Set in Awake; a second component on any object removes itself so only one instance
        /// drives injection.
        /// </summary>
        public static MainMenuMultiplayerButton? Instance { get; private set; }

        /// <summary>
        /// Button currently hooked or inserted in the stock menu; cleared when it loses its parent
        /// or when the state returns to MainMenu.
        /// </summary>
        private Button? _injected;
        private UIDocument? _fallbackDoc;
        private VisualElement? _fallbackRoot;
        /// <summary>
        /// True once injection succeeded; it hides the fallback overlay and stops Update from
        /// retrying.
        /// </summary>
        private bool _injectedInTree;
        private bool _fallbackBuilt;
        /// <summary>
        /// Unscaled time before which Update will not try injecting again.
        /// </summary>
        private float _nextTry;
        /// <summary>
        /// Throttles LogMenuScan to at most once every 5 seconds.
        /// </summary>
        private float _nextLog;
        /// <summary>
        /// Injection attempts since the last return to the main menu; the fallback is built when
        /// this reaches 4.
        /// </summary>
        private int _attempts;
        /// <summary>
        /// Last state seen by Update, compared each frame to detect transitions.
        /// </summary>
        private GameState _lastState;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Only this component is destroyed; its GameObject stays.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            var state = QueryState();
            if (state != _lastState)
            {
                _lastState = state;
                KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                    $"[MainMenu] GameState -> {state}");
                // The stock menu may be rebuilt on return, so any old reference is dropped and the
                // attempt count reset, giving injection four fresh tries before the fallback logic
                // applies.
                if (state == GameState.MainMenu)
                {
                    // back at main menu: retry injection
                    _injectedInTree = false;
                    _injected = null;
                    _attempts = 0;
                }
            }

            var isMainMenu = state == GameState.MainMenu;

            if (_injected != null)
            {
                // A null parent means the element was removed from its hierarchy, so the reference
                // is forgotten and injection becomes eligible to run again.
                if (_injected.parent == null)
                {
                    _injected = null;
                    _injectedInTree = false;
                }
                else
                {
                    _injected.style.display =
                        isMainMenu ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }

            // The overlay is visible only on the main menu and only while no injected row is in
            // the tree.
            if (_fallbackRoot != null)
                _fallbackRoot.style.display =
                    isMainMenu && !_injectedInTree ? DisplayStyle.Flex
                                                   : DisplayStyle.None;

            // Invalid is let through to the retry path, so injection can still run when no real
            // state is reported.
            if (!isMainMenu
                && state != GameState.Invalid)
            {
                // keep injected row hidden off-menu, don't retry here
                return;
            }

            if (_injectedInTree && _injected != null)
                return;

            // Throttle: a failed try at 10.0 s blocks further tries until 10.6 s.
            if (Time.unscaledTime < _nextTry)
                return;
            _nextTry = Time.unscaledTime + 0.6f;
            _attempts++;

            if (TryInjectIntoStockMenu())
                return;

            // If no usable PanelSettings is found, _fallbackBuilt stays false and the build is
            // tried again after each later failed attempt.
            if (!_fallbackBuilt && _attempts >= 4)
                BuildFallbackOverlay();
        }

        // ---------------------------------------------------------------
        // Stock injection
        // ---------------------------------------------------------------

        private bool TryInjectIntoStockMenu()
        {
            try
            {
                // Every loaded UIDocument is examined in turn; documents without a root element
                // are skipped.
                var candidates = Resources.FindObjectsOfTypeAll<UIDocument>();
                foreach (var ui in candidates)
                {
                    var root = ui?.rootVisualElement;
                    if (root == null)
                        continue;

                    // Documents whose GameObject name mentions multiplayer are skipped so the
                    // mod's own UI is not taken for the stock menu.
                    var goName = ui!.gameObject.name;
                    if (goName.Contains("Multiplayer")
                        || goName.Contains("MainMenuMultiplayer"))
                        continue;

                    var menuText = FindTextElement(root);
                    if (menuText == null)
                        continue;

                    var menuRow = FindMenuRow(menuText);
                    if (menuRow == null || menuRow.parent == null)
                        continue;

                    var menuParent = menuRow.parent;

                    // A button named BTN-KSP2MP-MainMenu under this parent means an earlier pass
                    // already hooked or inserted it; it is reused rather than duplicated. Removing
                    // then adding OnClicked keeps one subscription from this component.
                    var existing = menuParent.Q<Button>("BTN-KSP2MP-MainMenu");
                    if (existing != null)
                    {
                        existing.clicked -= OnClicked;
                        existing.clicked += OnClicked;
                        _injected = existing;
                        _injectedInTree = true;
                        return true;
                    }

                    // Real multiplayer row already in the menu
                    if (ParentHasMultiplayerRow(menuParent))
                    {
                        // The label check accepts any child mentioning multiplayer, but clicks
                        // need a Button; renaming it lets the lookup above find it on later
                        // passes. With no Button found, the code falls through to inserting a
                        // clone.
                        var menuBtn = FindMultiplayerRowButton(menuParent);
                        if (menuBtn != null)
                        {
                            menuBtn.clicked -= OnClicked;
                            menuBtn.clicked += OnClicked;
                            menuBtn.name = "BTN-KSP2MP-MainMenu";
                            _injected = menuBtn;
                            _injectedInTree = true;
                            KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                                "[MainMenu] Hooked existing multiplayer menu row.");
                            return true;
                        }
                    }

                    // The matched text element's label is preferred; the row's label is used only
                    // if that is blank or whitespace.
                    var anchor = GetLabel(menuText);
                    if (string.IsNullOrWhiteSpace(anchor))
                        anchor = GetLabel(menuRow);
                    var labelText = LabelFromAnchor(anchor);
                    KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                        $"[MainMenu] Anchor='{anchor}' -> '{labelText}'");

                    var clone = CreateMenuRowButton(menuRow, labelText);
                    // IndexOf gives -1 when the row is not a direct child, in which case this
                    // document yields nothing and the loop moves to the next one.
                    var idx = menuParent.IndexOf(menuRow);
                    if (idx >= 0)
                    {
                        menuParent.Insert(idx + 1, clone);
                        _injected = clone;
                        _injectedInTree = true;
                        // The overlay is hidden at once instead of waiting for the next Update.
                        if (_fallbackRoot != null)
                            _fallbackRoot.style.display = DisplayStyle.None;
                        KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                            $"[MainMenu] Inserted multiplayer mode after row '{GetLabel(menuRow)}' " +
                            $"(parent={menuParent.name}, index={idx + 1}, doc={ui!.gameObject.name}).");
                        return true;
                    }
                }

                // Reached only when no document produced a row; the dump of visible labels helps
                // locate the menu without flooding the log.
                if (Time.unscaledTime >= _nextLog)
                {
                    _nextLog = Time.unscaledTime + 5f;
                    LogMenuScan();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and reported as failure, so Update keeps retrying on its
                // normal schedule.
                KSP2MultiplayerReduxPlugin.Logger?.LogWarning(
                    "[MainMenu] Inject error: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// True when a child row's label mentions multiplayer.
        /// </summary>
        private static bool ParentHasMultiplayerRow(VisualElement parent)
        {
            // Only direct children of the menu container are checked, and GetLabel may fall back
            // to an element's name.
            foreach (var child in parent.Children())
            {
                var text = GetLabel(child).ToLowerInvariant();
                foreach (var needle in MultiplayerNeedles)
                {
                    if (text.Contains(needle))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefer the stock row's Button, not a child label.
        /// </summary>
        private static Button? FindMultiplayerRowButton(VisualElement parent)
        {
            foreach (var child in parent.Children())
            {
                var text = GetLabel(child).ToLowerInvariant();
                var isMp = false;
                foreach (var needle in MultiplayerNeedles)
                {
                    if (!text.Contains(needle))
                        continue;
                    isMp = true;
                    break;
                }
                if (!isMp)
                    continue;

                // The child itself is preferred when it is a Button, otherwise its first Button
                // descendant.
                if (child is Button direct)
                    return direct;

                var inner = child.Q<Button>();
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>
        /// Walks up from the label element to the stock Button/row that hosts a
        /// vertical list (siblings include Settings / Quit / etc.).
        /// </summary>
        private static VisualElement? FindMenuRow(VisualElement textEl)
        {
            // Climbs at most 8 levels. At each level it counts the parent's children whose labels
            // hold a menu keyword; two or more means current is one row of the menu list. E.g. a
            // label in a row whose parent lists "Single Player", "Settings" and "Exit" scores 3
            // there, so that row is returned.
            VisualElement? current = textEl;
            var fallback = textEl;

            // If no level qualifies, fallback ends as the last element whose parent was checked,
            // or textEl when it has no parent.
            for (var levels = 0; levels < 8 && current != null; levels++)
            {
                var parent = current.parent;
                if (parent == null)
                    break;

                var siblings = 0;
                foreach (var child in parent.Children())
                {
                    var text = GetLabel(child).ToLowerInvariant();
                    if (text.Contains("configura")
                        || text.Contains("settings")
                        || text.Contains("sair")
                        || text.Contains("quit")
                        || text.Contains("exit")
                        || text.Contains("mods")
                        || text.Contains("extras")
                        || text.Contains("stats")
                        || text.Contains("modo")
                        || text.Contains("single"))
                    {
                        // The "single" keyword also matches the anchor row itself, so in practice
                        // one more keyword row is needed to reach two.
                        siblings++;
                    }
                }

                if (siblings >= 2)
                    return current;

                fallback = current;
                current = parent;
            }

            return fallback;
        }

        private static VisualElement? FindTextElement(VisualElement root)
        {
            // Query lists the root and all descendants; the first element whose text contains a
            // single-player needle wins. An element with no text falls back to its name in
            // GetLabel, so names can match too.
            var all = root.Query<VisualElement>().ToList();
            foreach (var el in all)
            {
                // A container would take its first label's text; its labels come next in the list.
                if (!(el is Label || el is Button) && el.Q<Label>() != null)
                    continue;
                var text = GetLabel(el).ToLowerInvariant();
                if (string.IsNullOrEmpty(text))
                    continue;
                foreach (var needle in SingleplayerNeedles)
                {
                    if (text.Contains(needle))
                        return el;
                }
            }
            return null;
        }

        private static string GetLabel(VisualElement el)
        {
            // Preference order is the Button text, the Label text, the first descendant Label's
            // text, then the element name. It never returns null, so callers lower-case it
            // directly.
            if (el is Button btn && !string.IsNullOrEmpty(btn.text))
                return btn.text;
            if (el is Label lbl && !string.IsNullOrEmpty(lbl.text))
                return lbl.text;
            var inner = el.Q<Label>();
            if (inner != null && !string.IsNullOrEmpty(inner.text))
                return inner.text;
            return el.name ?? "";
        }

        /// <summary>
        /// Builds a Button styled after the anchor row, copying the classes of
        /// the row and its label so fonts and spacing match.
        /// </summary>
        private Button CreateMenuRowButton(VisualElement row, string labelText)
        {
            // The first Label in the row supplies font metrics; the row itself is used when it
            // contains none.
            var anchorLabel =
                row.Q<Label>()
                ?? row;

            var anchorStyle = anchorLabel.resolvedStyle;
            var rowStyle = row.resolvedStyle;

            // Resolved font size is kept only if it is at least 18, otherwise 22 is used: 14
            // becomes 22, 24 stays 24.
            var fontSize = anchorStyle.fontSize > 1f
                ? anchorStyle.fontSize
                : 22f;
            if (fontSize < 18f)
                fontSize = 22f;

            // Resolved row height is kept if above 8, otherwise it is font size plus 18, e.g. 22 +
            // 18 = 40.
            var rowHeight = rowStyle.height > 8f
                ? rowStyle.height
                : fontSize + 18f;

            var btn = new Button(OnClicked)
            {
                name = "BTN-KSP2MP-MainMenu",
                text = labelText
            };

            // Copying the stock classes pulls in the menu's USS rules; the inline styles set below
            // take precedence over them.
            foreach (var cls in row.GetClasses())
                btn.AddToClassList(cls);

            if (anchorLabel != row)
            {
                foreach (var cls in anchorLabel.GetClasses())
                    btn.AddToClassList(cls);
            }

            // Offsets are reset and flex grow/shrink fixed so the copy flows in the list at its
            // own size instead of overlapping other rows.
            btn.style.position = Position.Relative;
            btn.style.left = 0;
            btn.style.top = 0;
            btn.style.right = StyleKeyword.Auto;
            btn.style.bottom = StyleKeyword.Auto;
            btn.style.flexGrow = 0;
            btn.style.flexShrink = 0;

            // Matches the row's resolved width when positive, otherwise fills the parent's width.
            btn.style.width = rowStyle.width > 1f
                ? new Length(rowStyle.width)
                : Length.Percent(100f);
            btn.style.height = rowHeight;
            btn.style.minHeight = rowHeight;

            btn.style.marginTop = 2f;
            btn.style.marginBottom = 2f;
            btn.style.marginLeft = rowStyle.marginLeft;
            btn.style.paddingLeft = rowStyle.paddingLeft;

            btn.style.unityTextAlign = TextAnchor.MiddleLeft;

            btn.style.fontSize = fontSize;
            btn.style.letterSpacing = anchorStyle.letterSpacing;
            btn.style.unityFontStyleAndWeight = anchorStyle.unityFontStyleAndWeight;
            btn.style.color = new Color(0.92f, 0.93f, 0.95f);

            // Background and borders are made transparent so only the text shows.
            btn.style.backgroundColor = Color.clear;
            btn.style.borderTopWidth = 0;
            btn.style.borderBottomWidth = 0;
            btn.style.borderLeftWidth = 0;
            btn.style.borderRightWidth = 0;
            btn.style.borderTopColor = Color.clear;
            btn.style.borderBottomColor = Color.clear;
            btn.style.borderLeftColor = Color.clear;
            btn.style.borderRightColor = Color.clear;

            btn.style.overflow = Overflow.Visible;
            // single line, no wrap
            btn.style.whiteSpace = WhiteSpace.NoWrap;

            KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                $"[MainMenu] Row style fontSize={fontSize} height={rowHeight}");

            return btn;
        }

        // ---------------------------------------------------------------
        // Fallback overlay (only when clone fails)
        // ---------------------------------------------------------------

        private void BuildFallbackOverlay()
        {
            if (_fallbackBuilt)
                return;

            try
            {
                // An existing UIDocument on this GameObject is reused; otherwise one is added.
                _fallbackDoc = gameObject.GetComponent<UIDocument>()
                               ?? gameObject.AddComponent<UIDocument>();

                // The first PanelSettings whose name contains "Kerbal" or "Theme" is taken; with
                // none, it returns before setting _fallbackBuilt.
                var panel = Resources.FindObjectsOfTypeAll<PanelSettings>()
                    .FirstOrDefault(p => p.name.Contains("Kerbal")
                                         || p.name.Contains("Theme"));
                if (panel == null)
                    return;

                _fallbackDoc.panelSettings = panel;
                // A sorting order of 50 draws this document above documents with a lower order.
                _fallbackDoc.sortingOrder = 50f;

                // The full-screen root ignores picking so clicks reach the menu beneath, while the
                // button below opts back in with Position.
                _fallbackRoot = new VisualElement();
                _fallbackRoot.style.position = Position.Absolute;
                _fallbackRoot.style.left = 0;
                _fallbackRoot.style.top = 0;
                _fallbackRoot.style.right = 0;
                _fallbackRoot.style.bottom = 0;
                _fallbackRoot.pickingMode = PickingMode.Ignore;

                // With an empty anchor, LabelFromAnchor decides the language by scoring labels
                // found on screen.
                var btn = new Button(OnClicked)
                {
                    text = LabelFromAnchor("")
                };
                btn.style.position = Position.Absolute;
                btn.style.left = 52f;
                btn.style.top = 300f;
                btn.style.width = 320f;
                btn.style.height = 40f;
                btn.style.fontSize = 22f;
                btn.style.color = new Color(0.92f, 0.93f, 0.95f);
                btn.style.backgroundColor = Color.clear;
                btn.style.borderTopWidth = 0;
                btn.style.borderBottomWidth = 0;
                btn.style.borderLeftWidth = 0;
                btn.style.borderRightWidth = 0;
                btn.style.unityTextAlign = TextAnchor.MiddleLeft;
                btn.pickingMode = PickingMode.Position;

                _fallbackRoot.Add(btn);
                // The root is cleared so a rebuild never stacks a second overlay; it starts hidden
                // and Update shows it.
                _fallbackDoc.rootVisualElement.Clear();
                _fallbackDoc.rootVisualElement.Add(_fallbackRoot);
                _fallbackRoot.style.display = DisplayStyle.None;
                _fallbackBuilt = true;

                KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                    "[MainMenu] Fallback overlay ready.");
            }
            catch (Exception e)
            {
                KSP2MultiplayerReduxPlugin.Logger?.LogWarning(
                    "[MainMenu] Fallback: " + e.Message);
            }
        }

        private void LogMenuScan()
        {
            try
            {
                var docs = Resources.FindObjectsOfTypeAll<UIDocument>();
                var found = new List<string>();
                foreach (var ui in docs)
                {
                    var root = ui?.rootVisualElement;
                    if (root == null)
                        continue;
                    // Takes the first 100 elements per document, keeps labels of 3 to 47
                    // characters, and logs at most 30 distinct entries.
                    foreach (var el in root.Query<VisualElement>().ToList().Take(100))
                    {
                        var t = GetLabel(el);
                        if (string.IsNullOrEmpty(t) || t.Length <= 2 || t.Length >= 48)
                            continue;
                        found.Add(
                            $"{ui!.gameObject.name}/{el.GetType().Name}='{t}' parent={el.parent?.name}");
                    }
                }
                KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                    "[MainMenu] Scan: " + string.Join(" | ", found.Distinct().Take(30)));
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        private static GameState QueryState()
        {
            try
            {
                // A missing link in the chain yields null, and any exception is swallowed; both
                // fall back to the plugin's cached state.
                var gsc = GameManager.Instance?.Game?.GlobalGameState
                    ?.GetGameState();
                if (gsc != null)
                    return gsc.GameState;
            }
            catch
            {
            }
            return KSP2MultiplayerReduxPlugin.CurrentGameState;
        }

        private static string LabelFromAnchor(string anchorText)
        {
            // A null anchor is treated as empty, so the checks below run on a lower-cased, trimmed
            // string.
            var anchor = (anchorText ?? "").ToLowerInvariant().Trim();

            // English anchor -> "MULTIPLAYER", Portuguese anchor -> "MODO DE MULTIJOGADOR"
            if (anchor.Contains("single"))
                return "MULTIPLAYER";
            // Checked after "single", so an English anchor wins over these Portuguese fragments.
            if (anchor.Contains("jogador") || anchor.Contains("modo de"))
                return "MODO DE MULTIJOGADOR";

            // Exact matches score: single-player labels 5 and settings/exit 2 per language. A menu
            // reading "Single Player", "Settings", "Exit" gives EN=9, PT=0, so English is chosen.
            var enScore = 0;
            var ptScore = 0;
            try
            {
                foreach (var ui in Resources.FindObjectsOfTypeAll<UIDocument>())
                {
                    var root = ui?.rootVisualElement;
                    if (root == null)
                        continue;
                    var name = ui!.gameObject.name;
                    if (name.Contains("Multiplayer"))
                        continue;
                    foreach (var el in root.Query<VisualElement>().ToList())
                    {
                        var t = GetLabel(el).ToLowerInvariant().Trim();
                        if (t == "singleplayer" || t == "single player")
                            enScore += 5;
                        if (t == "settings") enScore += 2;
                        if (t == "exit") enScore += 2;
                        if (t == "modo de um jogador") ptScore += 5;
                        if (t == "configurações" || t == "configuracoes") ptScore += 2;
                        if (t == "sair") ptScore += 2;
                    }
                }
            }
            catch
            {
            }

            KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                $"[MainMenu] LabelFromAnchor('{anchorText}') EN={enScore} PT={ptScore}");

            // A tie with both scores above zero goes to English.
            if (enScore >= ptScore && enScore > 0)
                return "MULTIPLAYER";
            if (ptScore > enScore)
                return "MODO DE MULTIJOGADOR";

            try
            {
                // With both scores at zero, the UI culture decides: "pt" gives Portuguese,
                // anything else falls through to English.
                if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt"
                    && enScore == 0)
                    return "MODO DE MULTIJOGADOR";
            }
            catch
            {
            }

            return "MULTIPLAYER";
        }

        private void OnClicked()
        {
            // The static menu instance is preferred, then the plugin's reference; with neither,
            // the click does nothing.
            var multiplayerMenu = MultiplayerMenu.Instance
                                  ?? KSP2MultiplayerReduxPlugin.Instance?.MultiplayerMenu;

            if (multiplayerMenu != null)
            {
                multiplayerMenu.IsWindowOpen = true;
                KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                    "[MainMenu] Opened Multiplayer menu.");
            }
        }

        private void OnDestroy()
        {
            // Cleared only when this is the registered instance, so a destroyed duplicate cannot
            // unset the live one.
            if (Instance == this)
                Instance = null;
        }
    }
}
