/*
 * A single static popup menu. One catcher stretched over the front canvas holds a panel of pooled
 * rows and a gamepad UIGroupHandler. Both Open overloads go through Show, which builds on demand,
 * copies the items, styles the background, fills the rows and sizes the panel; they then place the
 * panel and call Register, which joins the window stack and the input block. Release undoes both,
 * and Close also hides the catcher. Input arrives from the catcher's Update through Tick and from
 * the row pointer handlers, and a pick closes the menu before its action runs.
 */
using System;
using System.Collections.Generic;
using SeldaTra.Assets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    /// <summary>
    /// A popup list of actions: the right-click menu of a list row, or a dropdown that hangs off
    /// a button. One on screen at a time, and reused.
    ///
    /// <para>Like a window, the menu catches the cursor wherever it is open and closes on any click
    /// outside itself.</para>
    /// </summary>
    internal static class UiContextMenu
    {
        /// <summary>
        /// Priority of the menu's gamepad UIGroupHandler.
        /// </summary>
        public const int GroupPriority = 7;

        /// <summary>
        /// One identity used for both the window stack and the input block; Back closes the menu
        /// when the window stack asks.
        /// </summary>
        private static readonly object Owner = new MenuOwner();
        private static readonly Action<bool> Back = _ => Close();

        /// <summary>
        /// Items is a copy, so the caller changing its list after Open cannot shift the row
        /// indices; Rows only grows, until a rebuild clears it.
        /// </summary>
        private static readonly List<UiMenuItem> Items = new List<UiMenuItem>();
        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// Reused buffer for GetWorldCorners.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static GameObject _catcher;
        private static RectTransform _panel;
        private static Image _background;
        private static GameObject _gamepadGroup;

        private static UiMenuStyle _style = UiMenuStyle.Default;
        private static bool _open;
        /// <summary>
        /// -1 means no row is highlighted.
        /// </summary>
        private static int _highlighted = -1;

        public static bool IsOpen
        {
            // False once the catcher is destroyed, even if _open has not yet been cleared.
            get { return _open && _catcher != null; }
        }

        /// <summary>
        /// Shows the menu with its top-left corner at <paramref name="screenPoint"/> -- where a
        /// right-click landed -- moved back off the screen's edges so nothing is cut off.
        /// </summary>
        public static void Open(IReadOnlyList<UiMenuItem> items, Vector2 screenPoint, UiMenuStyle style = null)
        {
            // A failed Show closes the menu, so opening with an empty list hides a menu that is
            // already open.
            if (!Show(items, style))
                return;

            RectTransform area = (RectTransform)_catcher.transform;

            Vector2 local;
            // A null camera is what screen-to-local conversion takes for an overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, screenPoint, null, out local);
            _panel.anchoredPosition = UiContextMenuLogic.TopLeftAt(area.rect, local, _panel.sizeDelta);

            Register();
        }

        /// <summary>
        /// Shows the menu hanging from the bottom-left corner of <paramref name="anchor"/>,
        /// flipped above it or shifted sideways when that corner is too close to an edge.
        /// </summary>
        public static void Open(IReadOnlyList<UiMenuItem> items, RectTransform anchor, UiMenuStyle style = null)
        {
            if (anchor == null)
                throw new ArgumentNullException("anchor");

            if (!Show(items, style))
                return;

            RectTransform area = (RectTransform)_catcher.transform;
            // The anchor's box in catcher space, the same space as the panel's anchoredPosition.
            Rect box = RectIn(area, anchor);

            _panel.anchoredPosition = UiContextMenuLogic.TopLeftBeside(area.rect, box, _panel.sizeDelta);

            Register();
        }

        /// <summary>
        /// Hides the menu without running anything.
        /// </summary>
        public static void Close()
        {
            // The catcher is only hidden, not destroyed, so the next Open reuses it and its rows.
            Release();

            if (_catcher != null)
                _catcher.SetActive(false);
        }

        private static bool Show(IReadOnlyList<UiMenuItem> items, UiMenuStyle style)
        {
            if (items == null || items.Count == 0 || !EnsureBuilt())
            {
                Close();
                return false;
            }

            _style = style ?? UiMenuStyle.Default;

            Items.Clear();
            for (int i = 0; i < items.Count; i++)
                Items.Add(items[i]);

            _catcher.SetActive(true);

            // A style without its own background falls back to the text-field sprite.
            _background.sprite = _style.Background != null ? _style.Background : UiSprites.Get("text_field");
            _background.type = Image.Type.Sliced;
            _background.pixelsPerUnitMultiplier = UiScene.SlicedPixelsPerUnit;
            _background.color = _style.BackgroundColor;

            // The panel size follows the item count and the widest caption measured by FillRows.
            _panel.sizeDelta = UiContextMenuLogic.Size(_style, Items.Count, FillRows());
            return true;
        }

        private static void Register()
        {
            _open = true;

            // Clears the accept button's state when the menu opens, so a press already in progress
            // is not read by Tick as a pick.
            ZInput.ResetButtonStatus("JoyButtonA");
            UiWindowStack.Open(Owner, (RectTransform)_catcher.transform, Back);

            UiInputBlock.Push(Owner);

            // The first enabled row is highlighted from the start when a gamepad is active:
            // the accept button would otherwise act on nothing at all.
            SetHighlight(ZInput.IsGamepadActive() ? UiContextMenuLogic.FirstEnabled(Items) : -1);
            UpdateGamepadGroup(UiWindowStack.IsTop(Owner));
        }

        private static void Release()
        {
            // Safe to call twice: only the first call after Register pops the window and the input
            // block.
            if (!_open)
                return;

            _open = false;
            _highlighted = -1;

            UiWindowStack.Close(Owner);
            UiInputBlock.Pop(Owner);
        }

        internal static void Tick()
        {
            if (!_open)
                return;

            // A window opened above the one behind this menu has raised its own group over the
            // catcher; that window's buttons must not also fire the menu's.
            bool inFront = UiWindowStack.IsTop(Owner);
            UpdateGamepadGroup(inFront);

            if (!inFront || !ZInput.IsGamepadActive())
                return;

            // Down moves by one row and Up moves back by one; only one action is taken per frame.
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
                Move(1);
            else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
                Move(-1);
            else if (ZInput.GetButtonDown("JoyButtonA"))
            {
                // Invoking the row's onClick goes through Pick, which checks again that the row
                // can be picked.
                ZInput.ResetButtonStatus("JoyButtonA");
                if (UiContextMenuLogic.CanPick(Items, _highlighted))
                    Rows[_highlighted].Button.onClick.Invoke();
            }
        }

        private static void Pick(int index)
        {
            if (!_open || !UiContextMenuLogic.CanPick(Items, index))
                return;

            UiMenuItem item = Items[index];
            // Closing first means an action that opens another menu keeps it open, since both
            // share the same objects.
            Close();

            try
            {
                if (item.Action != null)
                    item.Action();
            }
            catch (Exception e)
            {
                // An action's exception is logged with its caption and not rethrown, so the menu
                // stays closed.
                Debug.LogError("[SeldaTra] UiContextMenu"
                    + ": Fehler in der Aktion „" + item.Caption + "“: " + e);
            }
        }

        private static void Move(int direction)
        {
            int next = UiContextMenuLogic.Step(Items, _highlighted, direction);
            // When Step finds nowhere to go, the index is unchanged and no rumble plays.
            if (next == _highlighted)
                return;

            SetHighlight(next);

            if (GamepadRumble.instance != null)
                GamepadRumble.instance.PlayGlobalSelectVibration();
        }

        internal static void PointerEntered(int index)
        {
            // Pointer hover is ignored while the gamepad is the exclusive input.
            if (!_open || ZInput.IsExclusiveGamepadActive())
                return;

            SetHighlight(UiContextMenuLogic.Hover(Items, index));
        }

        internal static void PointerExited(int index)
        {
            // Leaving a row clears the highlight only if that row is the one highlighted.
            if (!_open || ZInput.IsExclusiveGamepadActive() || _highlighted != index)
                return;

            SetHighlight(-1);
        }

        internal static void CatcherDestroyed(GameObject catcher)
        {
            // Compared with the current catcher because Destroy is deferred: an old catcher dying
            // after a rebuild must not release the new menu.
            if (ReferenceEquals(catcher, _catcher))
                Release();
        }

        private static void SetHighlight(int index)
        {
            _highlighted = index;

            // Hidden pooled rows are cleared as well, so a reused row shows no stale highlight.
            for (int i = 0; i < Rows.Count; i++)
                Rows[i].Highlight.color = i == index ? _style.HighlightColor : Color.clear;
        }

        private static void UpdateGamepadGroup(bool top)
        {
            bool wanted = top && ZInput.IsGamepadActive();
            if (_gamepadGroup != null && _gamepadGroup.activeSelf != wanted)
                _gamepadGroup.SetActive(wanted);
        }

        /// <summary>
        /// Lays the items over the pooled rows and returns the widest caption, which the panel's
        /// width follows.
        /// </summary>
        private static float FillRows()
        {
            UiTextStyle style = UiTextStyle.Body.WithSize(_style.FontSize);
            // Example: PaddingX 12 and PaddingY 4 put the row 4 in from the panel and the caption
            // 8 further in, 12 from the panel edge in all.
            float textInset = _style.PaddingX - _style.PaddingY;
            float widest = 0f;

            for (int i = 0; i < Items.Count; i++)
            {
                // The pool grows by one row each time the index reaches its end.
                if (i == Rows.Count)
                    Rows.Add(CreateRow(i));

                Row row = Rows[i];
                UiMenuItem item = Items[i];

                row.Rect.gameObject.SetActive(true);
                // Row i spans from PaddingY + i·RowHeight to PaddingY + (i+1)·RowHeight below the
                // panel top; with RowHeight 24, PaddingY 4 and i = 1 that is −28 to −52.
                row.Rect.offsetMin = new Vector2(_style.PaddingY, -(_style.PaddingY + (i + 1) * _style.RowHeight));
                row.Rect.offsetMax = new Vector2(-_style.PaddingY, -(_style.PaddingY + i * _style.RowHeight));

                row.Button.interactable = item.Enabled;
                row.Caption.text = item.Caption ?? "";
                UiText.Style(row.Caption, style.WithColor(item.Enabled ? _style.TextColor : _style.DisabledTextColor));

                row.Caption.rectTransform.offsetMin = new Vector2(textInset, 0f);
                row.Caption.rectTransform.offsetMax = new Vector2(-textInset, 0f);

                widest = Mathf.Max(widest, row.Caption.preferredWidth);
            }

            // Rows beyond the current item count stay pooled but hidden.
            for (int i = Items.Count; i < Rows.Count; i++)
                Rows[i].Rect.gameObject.SetActive(false);

            return widest;
        }

        private static Row CreateRow(int index)
        {
            GameObject go = new GameObject(
                "Row" + index,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(UiContextMenuRow));
            go.layer = UiRoot.UiLayer;
            go.transform.SetParent(_panel, false);

            RectTransform rect = (RectTransform)go.transform;
            // Anchored to the panel's top edge and stretched across its width; FillRows sets the
            // vertical offsets.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);

            Image highlight = go.GetComponent<Image>();
            highlight.color = Color.clear;

            Button button = go.GetComponent<Button>();
            // No transition and no navigation: SetHighlight draws the highlight and Tick moves it.
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // The index is fixed for this pooled slot; Pick reads whichever item is in that slot
            // at the time.
            button.onClick.AddListener(() => Pick(index));

            ButtonSfx sfx = go.AddComponent<ButtonSfx>();
            sfx.m_sfxPrefab = AssetLookup.Find<GameObject>("sfx_gui_button");
            sfx.m_selectSfxPrefab = null;

            go.GetComponent<UiContextMenuRow>().Index = index;

            Text caption = UiText.Create(go.transform, "", UiPlacement.Stretch(0f, 0f, 0f, 0f), UiTextStyle.Body, false);
            // The caption takes no raycasts, so pointer enter, exit and click reach the row
            // itself.
            caption.raycastTarget = false;
            caption.supportRichText = false;
            caption.horizontalOverflow = HorizontalWrapMode.Overflow;
            caption.verticalOverflow = VerticalWrapMode.Overflow;

            return new Row { Rect = rect, Button = button, Highlight = highlight, Caption = caption };
        }

        /// <summary>
        /// Builds the popup's single catcher and panel once, on whatever canvas is in front, and
        /// rebuilds them when that changes.
        /// </summary>
        private static bool EnsureBuilt()
        {
            RectTransform front = UiRoot.Front;
            if (front == null)
                return false;

            // Reused only while it still sits under the current front canvas.
            if (_catcher != null && _catcher.transform.parent == front)
                return true;

            if (_catcher != null)
            {
                // Its lifetime block and window registration go with it, so nothing is left
                // claiming input against a dead catcher.
                Release();
                UnityEngine.Object.Destroy(_catcher);
            }

            // The pooled rows belonged to the old panel and go with it.
            Rows.Clear();

            GameObject catcher = new GameObject(
                "UiContextMenu",
                typeof(RectTransform),
                typeof(Image));
            catcher.layer = UiRoot.UiLayer;
            catcher.transform.SetParent(front, false);
            // Built inactive; Show turns it on.
            catcher.SetActive(false);

            UiPlacement.Stretch(0f, 0f, 0f, 0f).ApplyTo((RectTransform)catcher.transform);

            Image full = catcher.GetComponent<Image>();
            // Clear but still a raycast target, so clicks outside the panel land on the catcher.
            full.color = Color.clear;

            catcher.AddComponent<UiContextMenuCatcher>();

            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.layer = UiRoot.UiLayer;
            panel.transform.SetParent(catcher.transform, false);

            _panel = (RectTransform)panel.transform;
            UiPlacement.At(new Vector2(0.5f, 0.5f), Vector2.zero, default(Vector2), new Vector2(0f, 1f)).ApplyTo(_panel);

            _background = panel.GetComponent<Image>();

            _gamepadGroup = new GameObject("GamepadGroup", typeof(RectTransform));
            _gamepadGroup.transform.SetParent(catcher.transform, false);
            // Stays off until UpdateGamepadGroup finds the menu on top while a gamepad is active.
            _gamepadGroup.SetActive(false);

            UIGroupHandler group = _gamepadGroup.AddComponent<UIGroupHandler>();
            group.m_groupPriority = GroupPriority;

            _catcher = catcher;

            return true;
        }

        /// <summary>The rect an anchor occupies, as coordinates of <paramref name="area"/>.</summary>
        private static Rect RectIn(RectTransform area, RectTransform anchor)
        {
            anchor.GetWorldCorners(Corners);

            // Corners 0 and 2 are the bottom-left and top-right corners.
            Vector3 min = area.InverseTransformPoint(Corners[0]);
            Vector3 max = area.InverseTransformPoint(Corners[2]);

            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private sealed class Row
        {
            public RectTransform Rect;
            public Button Button;
            public Image Highlight;
            public Text Caption;
        }

        private sealed class MenuOwner
        {
            public override string ToString() { return "UiContextMenu (" + typeof(MenuOwner).Assembly.GetName().Name + ")"; }
        }
    }

    /// <summary>
    /// Outside-click detection for <see cref="UiContextMenu"/>: the catcher fills its canvas,
    /// and a press that was not on the panel lands here and closes the menu.
    /// </summary>
    internal sealed class UiContextMenuCatcher : MonoBehaviour, IPointerClickHandler
    {
        private void Update()
        {
            // Tick runs only while the catcher is active, so a hidden menu does no input polling.
            UiContextMenu.Tick();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // True only when the press hit the catcher itself, not the panel or a row.
            if (eventData.rawPointerPress == gameObject)
                UiContextMenu.Close();
        }

        private void OnDestroy()
        {
            UiContextMenu.CatcherDestroyed(gameObject);
        }
    }

    internal sealed class UiContextMenuRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by CreateRow to the row's slot in the pool.
        /// </summary>
        internal int Index;

        public void OnPointerEnter(PointerEventData eventData)
        {
            UiContextMenu.PointerEntered(Index);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            UiContextMenu.PointerExited(Index);
        }
    }
}
