using System;
using SocialSystem.Client;
using SocialSystem.Localization;
using SocialSystem.UI.Gamepad;
using M2Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SocialSystem.UI
{
    // Shared shell for the social windows.
    //
    // It owns what every window has in common: building its view under the UI
    // root's front canvas, opening and closing it (with the fly-in animation),
    // Escape handling through the window stack, the yes/no prompt answer, and
    // the gamepad state handed in by the manager. Each window supplies a view
    // and fills in its refresh and controller handling.
    internal abstract class WindowController<TView> : IPromptHost, ISocialWindow, IGamepadWindow
        where TView : class, IWindowView
    {
        // ---- State -------------------------------------------------------------------------

        // The view the subclass built, or null while the window has never been shown
        // under the current UiRoot.
        protected TView View { get; private set; }

        public bool IsOpen => _open;

        /// <summary>
        /// Call once per window. Each call adds the three handlers again, so after a second call a
        /// rebuild, refresh or relabel would run twice.
        /// </summary>
        public void Register()
        {
            UiRoot.Ready += DestroyView;
            SocialClient.Instance.Changed += RefreshIfOpen;
            SocialLocalization.Updated += OnLanguageChanged;
        }

        // Per-window polling.
        public virtual void Tick()
        {
        }

        // ---- Commands the manager drives ---------------------------------------------------

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        // The window joins the stack: the most recently opened one is on top, so
        // Escape closes it first.
        public void Open()
        {
            // A window refused here builds nothing. The view is created only on a successful open.
            if (UiScene.IsHeadless || Player.m_localPlayer == null || !CanOpen)
            {
                return;
            }

            // Without a front canvas the window stays closed. A later Open tries again.
            if (!EnsureBuilt())
            {
                return;
            }

            // A context menu belongs to the layout it was opened over; it does not
            // survive a window appearing over it.
            UiContextMenu.Close();

            // _open is set before Refresh and the prompt hand-off, because RefreshIfOpen and
            // ShowPrompt both do nothing while the window is closed.
            _open = true;
            BindGamepad();
            // This marks the navigation dirty, so the first gamepad update after opening rebuilds
            // the graph for the current layout.
            ForgetCursor();
            OnOpening();
            View.Root.SetActive(true);
            // The root is activated first because a coroutine cannot be started on an inactive
            // GameObject.
            View.FlyIn.PlayIn(FlyOffset);
            UiWindowStack.Open(this, View.Root.transform as RectTransform, BackFromStack);

            Refresh();
            SocialPrompts.OnHostOpened();
        }

        // Closes with the fly-out.
        public void Close() => Close(true);

        /// <summary>
        /// Close(false) does nothing when the window is already closed, so the root is hidden here
        /// as well. This covers a root still showing from an unfinished fly-out. Its hide callback
        /// then never runs, and WindowFlyIn.OnDisable puts the rect back at rest.
        /// </summary>
        public void CloseImmediately()
        {
            Close(false);

            if (View?.Root != null && View.Root.activeSelf)
            {
                View.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Opens a closed window. An open window is only raised on the stack.
        /// </summary>
        public void Focus()
        {
            if (!IsOpen)
            {
                Open();
                return;
            }

            UiContextMenu.Close();
            UiWindowStack.BringToTop(this);
        }

        // Escape, from the stack's own resolution, spends one step as Back does. A back
        // gesture from the controller goes to the gamepad layer instead.
        private void BackFromStack(bool fromController)
        {
            if (fromController)
            {
                WindowGamepad.HandleBack();
            }
            else if (IsOpen && !TryCloseOverlay() && !TryGoBack())
            {
                Close();
            }
        }

        // A dialog takes the gesture first, then anything this window wants to get
        // out of the way, and only then does the window close.
        public void Back()
        {
            // Each gesture spends one step: an overlay first, then the subclass's own back step,
            // and only then the close.
            if (IsOpen && !TryCloseOverlay() && !TryGoBack())
            {
                Close();
            }
        }

        // Close whatever this window has open over itself: its own confirmation and
        // name dialogs, then anything the subclass holds. Reports true when something
        // was closed, so the gesture is spent.
        public bool TryCloseOverlay()
        {
            if (!IsOpen)
            {
                return false;
            }

            // Only one dialog closes per gesture, and the confirmation goes before the name
            // dialog.
            if (View.ConfirmDialog.IsOpen)
            {
                View.ConfirmDialog.Cancel();
                return true;
            }

            if (View.NameDialog.IsOpen)
            {
                View.NameDialog.Close();
                return true;
            }

            return TryCloseExtraOverlay();
        }

        // ---- IPromptHost -------------------------------------------------------------------

        public void ShowPrompt(Prompt prompt)
        {
            // A prompt that arrives while the window is closed is dropped. The view is only sure
            // to exist while the window is open.
            if (!IsOpen)
            {
                return;
            }

            // A newer prompt replaces the stored one. The dialog's callbacks read _prompt when
            // clicked, so they answer whichever prompt is current at that moment.
            _prompt = prompt;
            View.ConfirmDialog.Open(prompt.Title, prompt.Text, () => AnswerPrompt(true), () => AnswerPrompt(false));
        }

        // Called when the prompt is answered or abandoned elsewhere, so the dialog
        // does not linger showing a prompt no longer in flight.
        public void ClosePrompt()
        {
            if (_prompt == null)
            {
                return;
            }

            _prompt = null;
            View?.ConfirmDialog.Close();
        }

        bool IPromptHost.IsAvailable => IsOpen;

        /// <summary>
        /// IsOpen is tested first because View is null until the first build.
        /// </summary>
        public virtual bool IsInputFocused => IsOpen && View.NameDialog.IsInputFocused;

        // ---- IGamepadWindow ----------------------------------------------------------------

        GameObject IGamepadWindow.Root => View?.Root;

        // Projects the manager's gamepad state onto the view's dialogs and the root
        // group, shows the close hint and the window's own hints, and keeps the
        // selection target up to date while the window is active.
        void IGamepadWindow.UpdateGamepad(bool active, bool focused, bool answering)
        {
            // Nothing happens before the first build, since _group is only created in EnsureBuilt.
            if (View?.Root == null || _group == null)
            {
                return;
            }

            View.ConfirmDialog.SetGroupActive(active && answering);
            // The name dialog and extra dialogs step aside while the confirmation is open, so only
            // one dialog takes the controller.
            View.NameDialog.UpdateGamepad(active && answering && !View.ConfirmDialog.IsOpen);
            UpdateExtraDialogs(active && answering && !View.ConfirmDialog.IsOpen);

            bool visible = active && focused && IsOpen;
            _group.SetActive(visible);

            if (_closeHint != null)
            {
                // The hint shows only for controller use, and only when Back would close the
                // window.
                bool shown = visible && BackClosesWindow && !ZInput.IsMouseActive();

                if (_closeHint.activeSelf != shown)
                {
                    _closeHint.SetActive(shown);
                }
            }

            UpdateGamepadHints(visible && !ZInput.IsMouseActive() && !HasOpenDialog);

            if (visible)
            {
                UpdateSelectionTargets();
                TickController();
            }
        }

        // ---- Subclass hooks ----------------------------------------------------------------

        protected abstract Vector2 FlyOffset { get; }

        /// <summary>
        /// The returned view's root must be a direct child of `canvas`. EnsureBuilt compares the
        /// parent to UiRoot.Front, so any other parent causes a rebuild on every open.
        /// </summary>
        protected abstract TView BuildView(Transform canvas);

        protected abstract void Wire(TView view);

        protected abstract void Refresh();

        // Fills the navigation graph and returns the element selection should
        // fall back to, or null.
        protected abstract Selectable CollectNavigation(GamepadNavigation navigation);

        // Called each time the window opens, before it is shown.
        protected virtual void OnOpening()
        {
        }

        // Whatever the window opened over itself outside its view; closed along
        // with the window.
        protected virtual void CloseExtraOverlays()
        {
        }

        // A dialog the window keeps outside its view. The shell's Escape chain runs
        // through here before deciding the window itself should close.
        protected virtual bool TryCloseExtraOverlay() => false;

        // A back gesture that is not itself an overlay, such as stepping back into
        // a previous view. Taken before the window closes.
        protected virtual bool TryGoBack() => false;

        /// <summary>
        /// `answering` is true only while this window is active, answering, and its confirmation
        /// dialog is closed.
        /// </summary>
        protected virtual void UpdateExtraDialogs(bool answering)
        {
        }

        // Hints the window adds itself, bound once the view is wired; the B hint
        // over the close button is the shell's.
        protected virtual void BindGamepadHints()
        {
        }

        // Per-frame gamepad work while the window is the active one.
        protected virtual void TickController()
        {
        }

        // Shows or hides the window's own gamepad hints.
        protected virtual void UpdateGamepadHints(bool shown)
        {
        }

        // Whether any dialog this window keeps open - its own confirmation and
        // name dialogs, or one the subclass holds - is showing. An open dialog
        // owns the controls, so the window's own hints are not offered underneath it.
        public bool HasOpenDialog =>
            IsOpen && (View.ConfirmDialog.IsOpen || View.NameDialog.IsOpen || HasExtraDialog);

        protected virtual bool HasExtraDialog => false;

        /// <summary>
        /// This only decides whether the B hint shows. Back and Escape do not read it; they step
        /// through the same chain either way.
        /// </summary>
        protected virtual bool BackClosesWindow => true;

        // False keeps the window shut.
        public virtual bool CanOpen => true;

        /// <summary>
        /// Runs after the shell has reset its own state, including when the window was already
        /// closed.
        /// </summary>
        protected virtual void OnViewDestroyed()
        {
        }

        protected void RefreshIfOpen()
        {
            if (IsOpen)
            {
                Refresh();
            }
        }

        // Ask for the navigation graph to be rebuilt the next time the gamepad
        // state is updated.
        protected void InvalidateNavigation()
        {
            _navigationDirty = true;
        }

        // Move the selection highlight on the next gamepad update. Null leaves the
        // target to the navigation's default element.
        protected void MoveCursor(Selectable target)
        {
            _cursorRequest = target != null ? target.gameObject : null;
            _cursorRequested = true;
        }

        // ---- Shared ------------------------------------------------------------------------

        // Without `animate` the root is hidden at once instead of after the fly-out.
        private void Close(bool animate)
        {
            // A second Close does nothing, so it never restarts the fly-out.
            if (!IsOpen)
            {
                return;
            }

            // Cleared before the stack and prompt hand-off, so the window already reports itself
            // unavailable as a prompt host.
            _open = false;
            UiWindowStack.Close(this);
            UiContextMenu.Close();
            View.NameDialog.Close();
            View.ConfirmDialog.Close();
            CloseExtraOverlays();
            _prompt = null;
            SocialPrompts.OnHostClosed(this);

            // Captured before the animation runs, so hiding it at the end does not
            // reach into a view that may have been dropped meanwhile.
            GameObject root = View.Root;

            if (animate)
            {
                // The root stays active during the fly-out and is hidden by the callback at its
                // end.
                View.FlyIn.PlayOut(FlyOffset, () => root.SetActive(false));
            }
            else
            {
                root.SetActive(false);
            }
        }

        // Builds the view under the front canvas the first time the window opens,
        // and again whenever the old view was destroyed or sits under another canvas.
        private bool EnsureBuilt()
        {
            RectTransform canvas = UiRoot.Front;

            if (canvas == null)
            {
                return false;
            }

            // A root destroyed by Unity compares equal to null. Either that, or a front canvas
            // that has been replaced, forces a fresh build.
            if (View != null && (View.Root == null || View.Root.transform.parent != canvas))
            {
                DestroyView();
            }

            if (View != null)
            {
                return true;
            }

            View = BuildView(canvas);
            Wire(View);

            // The group starts inactive. UpdateGamepad turns it on only while the window is
            // visible and focused.
            _group = View.Root.AddComponent<UIGroupHandler>();
            _group.m_groupPriority = WindowGamepad.WindowGroupPriority;
            _group.SetActive(false);
            // Built hidden. Open shows it only after the gamepad and cursor state are set.
            View.Root.SetActive(false);

            return true;
        }

        // Called when the UI root is ready again; the old view is dropped and the
        // window counts as closed.
        private void DestroyView()
        {
            // Unity's null check skips a root that was already destroyed along with its scene.
            if (View?.Root != null)
            {
                UnityEngine.Object.Destroy(View.Root);
            }

            View = default;
            _open = false;
            _prompt = null;
            _group = null;
            // Back to "not bound", so the next build wires the hints onto the fresh
            // buttons.
            _gamepadBound = false;
            _closeHint = null;
            ForgetCursor();
            OnViewDestroyed();
        }

        // Register this window's controls with the gamepad hints - a no-op once
        // done, until the view is rebuilt.
        private void BindGamepad()
        {
            // Without InventoryGui the window stays unbound, and the next Open tries again.
            if (_gamepadBound || InventoryGui.instance == null)
            {
                return;
            }

            _gamepadBound = true;
            _closeHint = GamepadHints.CreateHint(View.CloseButton.transform, "JoyButtonB");
            View.ConfirmDialog.BindGamepad();
            View.NameDialog.BindGamepad();
            BindGamepadHints();
        }

        // The remembered selection belongs to a layout that may be gone; start over.
        private void ForgetCursor()
        {
            _cursor = null;
            _cursorPath = null;
            _defaultElement = null;
            _cursorRequest = null;
            _cursorRequested = false;
            _navigationDirty = true;
        }

        // Rebuild the navigation when asked to, honor a requested selection, and
        // publish the group's default element: where the controller is standing,
        // remembered by path so it can be found again once it is rebuilt.
        private void UpdateSelectionTargets()
        {
            if (_navigationDirty)
            {
                _navigationDirty = false;

                _navigation.Clear();
                // The fallback is kept separately, so a request for a null target still has
                // somewhere to land.
                Selectable fallback = CollectNavigation(_navigation);
                _navigation.Apply();
                _defaultElement = fallback != null ? fallback.gameObject : null;
            }

            EventSystem eventSystem = EventSystem.current;

            // With no event system, the selection and the group default are left as they were.
            if (eventSystem == null)
            {
                return;
            }

            // A requested target wins once, while it is still selectable.
            if (_cursorRequested)
            {
                _cursorRequested = false;

                // A MoveCursor(null) request lands on the navigation's fallback element.
                GameObject request = _cursorRequest != null ? _cursorRequest : _defaultElement;
                _cursorRequest = null;

                if (IsSelectable(request))
                {
                    eventSystem.SetSelectedGameObject(request);
                }
            }

            Transform root = View.Root.transform;
            GameObject current = eventSystem.currentSelectedGameObject;

            // A new selection is only learned when it is active and lies inside this window. A
            // selection in another window leaves the remembered one alone.
            if (current != null && current != _cursor && current.activeInHierarchy
                && current.transform.IsChildOf(root))
            {
                _cursor = current;
                _cursorPath = PathBelow(root, current.transform);
            }

            // The remembered element is no longer selectable, so the path is walked back toward
            // the root to find the nearest ancestor that still is.
            if (_cursorPath != null && !IsSelectable(_cursor))
            {
                _cursor = FindSelectable(root, ref _cursorPath);
            }

            // The controller's position wins over the fallback, so returning to the window resumes
            // where it left off.
            _group.m_defaultElement = _cursor != null ? _cursor : _defaultElement;
        }

        // Active and interactable - a disabled button still has a GameObject, but
        // the highlight on it would never show.
        private static bool IsSelectable(GameObject target)
        {
            if (target == null || !target.activeInHierarchy)
            {
                return false;
            }

            Selectable selectable = target.GetComponent<Selectable>();

            return selectable != null && selectable.IsInteractable();
        }

        // The names from just below the window root down to the selected element.
        private static string PathBelow(Transform root, Transform target)
        {
            // For example, Root/List/Row3/Button gives "List/Row3/Button". The root itself is not
            // part of the path.
            string path = target.name;

            for (Transform parent = target.parent; parent != null && parent != root; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            return path;
        }

        // The deepest part of a learned path that still leads to something
        // selectable, for when its element has gone away.
        private static GameObject FindSelectable(Transform root, ref string path)
        {
            // "List/Row3/Button" is tried, then "List/Row3", then "List". The shortened path is
            // written back, so later searches start from it.
            while (path != null)
            {
                Transform target = FindActive(root, path);

                if (target != null && IsSelectable(target.gameObject))
                {
                    return target.gameObject;
                }

                int cut = path.LastIndexOf('/');
                // A slash at position 0 or none at all ends the search with null.
                path = cut > 0 ? path.Substring(0, cut) : null;
            }

            return null;
        }

        /// <summary>
        /// At each level the first active child with the name is taken. With duplicate names, a
        /// later sibling is never reached.
        /// </summary>
        private static Transform FindActive(Transform root, string path)
        {
            Transform current = root;

            foreach (string name in path.Split('/'))
            {
                Transform next = null;

                for (int i = 0; i < current.childCount; i++)
                {
                    Transform child = current.GetChild(i);

                    if (child.gameObject.activeSelf && child.name == name)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        // The language changed, so the static labels are redone and the
        // dynamic content rebuilt in the new language.
        private void OnLanguageChanged()
        {
            // Labels are redone even while the window is closed, so the next open shows the new
            // language. Open refreshes the dynamic content itself.
            if (View?.Root != null)
            {
                View.ApplyStaticLabels();
            }
            RefreshIfOpen();
        }

        // Clearing the prompt first keeps a double-click on the dialog from
        // answering twice.
        private void AnswerPrompt(bool yes)
        {
            // Emptying the field before answering means a second click reaches Answer with null.
            Prompt prompt = _prompt;
            _prompt = null;
            SocialPrompts.Answer(prompt, yes);
        }

        private bool _open;
        private Prompt _prompt;
        private UIGroupHandler _group;
        private bool _gamepadBound;
        private GameObject _closeHint;
        private bool _navigationDirty;
        private readonly GamepadNavigation _navigation = new GamepadNavigation();

        // What the controller's highlight is standing on, and the path to it.
        // Both go when the view is rebuilt.
        private GameObject _cursor;
        private string _cursorPath;
        private GameObject _defaultElement;

        // What the highlight was asked to move to, honored once on the next
        // update and then dropped.
        private GameObject _cursorRequest;
        private bool _cursorRequested;
    }
}
