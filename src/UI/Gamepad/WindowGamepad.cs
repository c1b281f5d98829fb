using M2Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SocialSystem.UI.Gamepad
{
    // Controller support for the social windows. Three parts:
    //   Focus - only the top window's interactables run while it is on top.
    //   Cursor - controller selections show a highlight and the list scrolls
    //            them into view.
    //   Buttons - the focused window is the one the buttons drive:
    //            back closes it, X opens a row's menu, shoulders switch windows.
    internal static class WindowGamepad
    {
        public const int WindowGroupPriority = 5;
        public const int DialogGroupPriority = 6;

        private const int SettleFrames = 2;
        private static readonly Vector2 OutlineDistance = new Vector2(2f, -2f);

        // Frame of the last interruption; input is ignored for a few frames
        // after it so a button still held does not fire in the new state.
        private static int _interruptFrame = -SettleFrames - 1;

        private static bool _active;
        private static bool _wasOnTop;

        // Which window was focused last frame, so switching windows drops the
        // cursor that was left in the previous one.
        private static IGamepadWindow _focused;

        private static ISocialWindow[] Windows => SocialWindows.All;

        /// <summary>
        /// Input resumes on the third frame after an interruption: interrupted on frame 100,
        /// settled from frame 103. The starting value of -3 means frame 0 is already settled.
        /// </summary>
        private static bool IsSettled => UnityEngine.Time.frameCount - _interruptFrame > SettleFrames;

        public static void Tick()
        {
            bool open = WindowInput.AnyWindowOpen;
            // This runs every frame the game's text input is open, so controller input stays off
            // until the text input closes and the settle frames pass.
            if (open && WindowInput.IsValheimTextInputOpen)
            {
                Interrupt();
            }

            bool onTop = open && OnTop();
            // Coming back on top counts as an interruption, so the press that closed the window
            // above does not also act on ours.
            if (onTop && !_wasOnTop)
            {
                Interrupt();
            }

            _wasOnTop = onTop;
            bool active = onTop && IsSettled && ZInput.IsGamepadActive() && !SocialInput.IsTypingOrInMenu();

            if (active)
            {
                HandleButtons();

                // A button press can close every window. Re-read before
                // activating anything, or a just-removed panel is activated
                // on its way out.
                active = WindowInput.AnyWindowOpen && IsSettled && OnTop();
            }

            // After deactivation one more pass still runs, so the windows are told to stop and the
            // highlight is dropped.
            if (!active && !_active)
            {
                return;
            }

            IGamepadWindow focused = active ? FocusedWindow() : null;
            // Losing control or moving to another window drops the selection left behind in ours.
            if (active != _active || focused != _focused)
            {
                ClearOwnSelection();
            }

            _active = active;
            _focused = focused;
            IGamepadWindow dialog = active ? DialogWindow(focused) : null;

            foreach (ISocialWindow window in Windows)
            {
                // A window gets focus only while no window has a dialog open. The window holding
                // the dialog gets the dialog flag instead.
                window.UpdateGamepad(active, dialog == null && window == focused, window == dialog);
            }

            if (active)
            {
                ClearForeignSelection();
            }

            // This also runs while inactive, which is what clears the highlight and the outline.
            UpdateCursor();
        }

        // Restarts the settle frames and, if the controller was driving the
        // windows, turns that off and drops the cursor.
        public static void Interrupt()
        {
            _interruptFrame = UnityEngine.Time.frameCount;
            // _active stays set, so the next Tick still runs once, sees the change and clears the
            // cursor highlight.
            if (!_active)
            {
                return;
            }

            foreach (ISocialWindow window in Windows)
            {
                window.UpdateGamepad(false, false, false);
            }

            ClearOwnSelection();
        }

        // The settle frames keep a held button from backing out of the window
        // the very frame it opened.
        public static void HandleBack()
        {
            if (!IsSettled || SocialInput.IsTypingOrInMenu() || !OnTop())
            {
                return;
            }

            Back();
        }

        // While another window is above ours, the controller is back to
        // driving that one.
        private static bool OnTop()
        {
            IGamepadWindow focused = FocusedWindow();
            return focused != null && UiWindowStack.IsTop(focused);
        }

        // While a dialog is open these buttons are left to it.
        private static void HandleButtons()
        {
            if (DialogWindow(null) != null)
            {
                return;
            }

            if (ZInput.GetButtonDown("JoyButtonX"))
            {
                // The press is consumed before the menu opens, so it is not read again this frame.
                ZInput.ResetButtonStatus("JoyButtonX");
                OpenContextMenu();
                return;
            }

            // While JoyAltKeys is held, the shoulder buttons are not used for switching windows.
            bool previous = ZInput.GetButtonDown("JoyTabLeft") && !ZInput.GetButton("JoyAltKeys");
            bool next = ZInput.GetButtonDown("JoyTabRight") && !ZInput.GetButton("JoyAltKeys");
            if (previous || next)
            {
                ZInput.ResetButtonStatus("JoyTabLeft");
                ZInput.ResetButtonStatus("JoyTabRight");
                SwitchWindow(next ? 1 : -1);
            }
        }

        private static void Back()
        {
            IGamepadWindow focused = FocusedWindow();
            IGamepadWindow target = DialogWindow(focused) ?? focused;
            target?.Back();
        }

        private static void OpenContextMenu()
        {
            GameObject selected = Selection();
            if (selected == null || !IsOwn(selected))
            {
                return;
            }

            var interaction = selected.GetComponentInParent<RowInteraction>();
            if (interaction != null)
            {
                interaction.OpenContextMenu();
            }
        }

        // Switching also opens the next window if it is closed but can open.
        private static void SwitchWindow(int step)
        {
            ISocialWindow[] windows = Windows;
            int current = System.Array.IndexOf(windows, FocusedWindow());
            // Offsets start at 1, so the current window is never a candidate, and a single window
            // does nothing. IndexOf gives -1 when no window is focused.
            for (int offset = 1; offset < windows.Length; offset++)
            {
                // The double modulo keeps a negative index in range. With 3 windows, current 0 and
                // step -1: (-1 % 3 + 3) % 3 = 2.
                ISocialWindow candidate = windows[(((current + (step * offset)) % windows.Length) + windows.Length) % windows.Length];
                if (candidate.IsOpen || candidate.CanOpen)
                {
                    candidate.Focus();
                    return;
                }
            }
        }

        // Of several open windows the topmost one owns the controller.
        private static IGamepadWindow FocusedWindow()
        {
            IGamepadWindow focused = null;
            foreach (ISocialWindow window in Windows)
            {
                // Stays null when no window is open.
                if (window.IsOpen && (focused == null || UiWindowStack.IsAbove(window, focused)))
                {
                    focused = window;
                }
            }

            return focused;
        }

        // The focused window if it has a dialog open, else the first open
        // window that has one.
        private static IGamepadWindow DialogWindow(IGamepadWindow focused)
        {
            if (focused != null && focused.HasOpenDialog)
            {
                return focused;
            }

            foreach (ISocialWindow window in Windows)
            {
                if (window.IsOpen && window.HasOpenDialog)
                {
                    return window;
                }
            }

            return null;
        }

        private static GameObject Selection()
        {
            return EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        }

        private static bool IsOwn(GameObject selected)
        {
            Transform selectedTransform = selected.transform;
            foreach (ISocialWindow window in Windows)
            {
                GameObject root = window.Root;
                // IsChildOf is also true for the root itself.
                if (root != null && selectedTransform.IsChildOf(root.transform))
                {
                    return true;
                }
            }

            return false;
        }

        private static void ClearOwnSelection()
        {
            GameObject selected = Selection();
            if (selected != null && IsOwn(selected))
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        // A leftover selection outside our windows would absorb stick and
        // button input while our window is the one on top.
        private static void ClearForeignSelection()
        {
            GameObject selected = Selection();
            if (selected != null && !IsOwn(selected))
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private static GameObject _cursorObject;
        private static RowInteraction _cursorRow;
        private static SelectionOutline _cursorOutline;

        // Highlights the current controller selection in our windows and
        // scrolls it into view. Only own, active selections count.
        private static void UpdateCursor()
        {
            GameObject selected = _active ? Selection() : null;
            if (selected != null && (!selected.activeInHierarchy || !IsOwn(selected)))
            {
                selected = null;
            }

            // Work happens only when the selection changes, so a list the user has scrolled is not
            // pulled back every frame.
            if (selected == _cursorObject)
            {
                return;
            }

            _cursorObject = selected;
            RowInteraction row = selected != null ? selected.GetComponentInParent<RowInteraction>() : null;
            // Moving between buttons in the same row keeps the row highlighted without toggling it
            // off and on.
            if (row != _cursorRow)
            {
                if (_cursorRow != null)
                {
                    _cursorRow.SetControllerSelected(false);
                }

                _cursorRow = row;
                if (row != null)
                {
                    row.SetControllerSelected(true);
                }
            }

            // The outline component stays on its graphic and is reused. It is only disabled here.
            if (_cursorOutline != null)
            {
                _cursorOutline.enabled = false;
            }

            _cursorOutline = null;
            if (selected == null)
            {
                return;
            }

            // A row highlights itself (SetControllerSelected above); the
            // outline is for an interactable that is not the row itself.
            if (row == null || row.gameObject != selected)
            {
                _cursorOutline = ShowOutline(selected);
            }

            ScrollIntoView(selected);
        }

        // The outline sits on the selectable's target graphic, or on the
        // selected object's own graphic when there is none.
        private static SelectionOutline ShowOutline(GameObject selected)
        {
            Selectable selectable = selected.GetComponent<Selectable>();
            Graphic graphic = selectable != null && selectable.targetGraphic != null ? selectable.targetGraphic : selected.GetComponent<Graphic>();
            if (graphic == null)
            {
                return null;
            }

            var outline = graphic.GetComponent<SelectionOutline>();
            // Colour and distance are set once, when the component is first added.
            if (outline == null)
            {
                outline = graphic.gameObject.AddComponent<SelectionOutline>();
                outline.effectColor = SocialUiFactory.AccentColor;
                outline.effectDistance = OutlineDistance;
            }

            outline.enabled = true;
            return outline;
        }

        // A named subclass so a lookup never mistakes a window's own
        // outlines for the selection outline.
        private sealed class SelectionOutline : Outline { }

        // Moves a scroll view just enough that the selected entry is inside
        // its viewport; an entry already shown leaves it where it is.
        private static void ScrollIntoView(GameObject selected)
        {
            ScrollRect scrollRect = selected.GetComponentInParent<ScrollRect>();
            if (scrollRect == null || scrollRect.content == null || scrollRect.viewport == null)
            {
                return;
            }

            Transform target = selected.transform;
            // This climbs to the content's direct child, so the whole entry is brought into view,
            // not just the button inside it.
            while (target.parent != null && target.parent != scrollRect.content)
            {
                target = target.parent;
            }

            // The selection is under the scroll view but not inside its content, for example its
            // scrollbar, so there is nothing to scroll.
            if (target.parent != scrollRect.content)
            {
                return;
            }

            // The list is measured fresh so the entry's bounds are current.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);

            Rect view = scrollRect.viewport.rect;
            // The bounds are in viewport space, so they compare directly with the viewport rect.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scrollRect.viewport, target);
            float move = 0f;
            // Example: viewport yMax 0 and yMin -300. An entry spanning 40 to -20 moves the
            // content by -40. One spanning -260 to -340 moves it by +40. An entry taller than the
            // viewport gets its top aligned.
            if (bounds.max.y > view.yMax)
            {
                move = view.yMax - bounds.max.y;
            }
            else if (bounds.min.y < view.yMin)
            {
                move = view.yMin - bounds.min.y;
            }

            if (move != 0f)
            {
                scrollRect.content.anchoredPosition += new Vector2(0f, move);
                // This clears leftover inertia that would keep the list moving after the jump.
                scrollRect.velocity = Vector2.zero;
            }
        }
    }
}
