using System;
using System.Collections.Generic;
using M2Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SocialSystem.UI;

/// <summary>Adds mouse hover highlighting, hover-only action buttons and a double-click / right-click context menu to one list row.</summary>
internal sealed class RowInteraction : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISubmitHandler
{
    /// <summary>Transition-free selectable so controller focus can be driven by <see cref="SetControllerSelected"/> directly.</summary>
    private sealed class RowSelectable : Selectable
    {
        public override void OnPointerDown(PointerEventData eventData)
        {
            // A click must not select the row.
        }
    }

    private Image? _background;
    private Color _baseColor;
    private bool _hovered;
    private bool _controllerSelected;

    public GameObject? HoverActions { get; private set; }

    public Func<IReadOnlyList<UiMenuItem>>? ContextMenuItems { get; private set; }

    public Action? DoubleClick { get; private set; }

    public Action? Click { get; private set; }

    /// <summary>Makes the whole row a single click target, still showing the hover highlight.</summary>
    public static RowInteraction AttachPick(RectTransform row, Action pick)
    {
        var interaction = Attach(row, null, null);
        // This row has no hover actions or context menu, and because Click is set, left clicks
        // never reach the double-click path.
        interaction.Click = pick;
        return interaction;
    }

    /// <summary>Wires hover highlight; <paramref name="hoverActions"/> is shown only while the row is highlighted.</summary>
    public static RowInteraction Attach(RectTransform row, GameObject? hoverActions, Func<IReadOnlyList<UiMenuItem>>? contextMenu, Action? doubleClick = null)
    {
        var interaction = row.gameObject.AddComponent<RowInteraction>();
        // The background Image is optional. Without it there is no colour highlight, but hover
        // actions still toggle.
        interaction._background = row.GetComponent<Image>();
        if (interaction._background != null)
        {
            // Forced on so the row receives pointer events even where its background would not.
            interaction._background.raycastTarget = true;
            // Captured once at attach time. Any later colour set elsewhere is overwritten by the
            // next highlight change.
            interaction._baseColor = interaction._background.color;
        }

        interaction.HoverActions = hoverActions;
        interaction.ContextMenuItems = contextMenu;
        interaction.DoubleClick = doubleClick;
        if (hoverActions != null)
        {
            // Hidden from the start so the actions appear only on hover or controller focus.
            hoverActions.SetActive(false);
        }

        // Transition None leaves all visual feedback to ApplyHighlight.
        row.gameObject.AddComponent<RowSelectable>().transition = Selectable.Transition.None;

        return interaction;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _hovered = true;
        ApplyHighlight();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _hovered = false;
        ApplyHighlight();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            if (ContextMenuItems != null)
            {
                // Items are built fresh on each open, so they reflect the row's state at click
                // time.
                UiContextMenu.Open(ContextMenuItems.Invoke(), eventData.position, SocialUiFactory.MenuStyle);
            }
        }
        else if (eventData.button == PointerEventData.InputButton.Left)
        {
            // Click takes precedence and fires on every left click, including each click of a
            // double-click.
            if (Click != null)
            {
                Click();
            }
            else if (eventData.clickCount == 2)
            {
                DoubleClick?.Invoke();
            }
        }
    }

    /// <summary>Gamepad/keyboard confirm inside the EventSystem. No-op unless a gamepad drives the UI, so
    /// a mouse's confirm keeps the double-click path and doesn't also open the context menu.</summary>
    public void OnSubmit(BaseEventData eventData)
    {
        if (!ZInput.IsGamepadActive())
        {
            return;
        }

        // Same precedence as the mouse: Click, then DoubleClick, and the context menu only when
        // neither is set.
        var action = Click ?? DoubleClick;
        if (action != null)
        {
            action();
        }
        else
        {
            OpenContextMenu();
        }
    }

    /// <summary>Opens the row's context menu anchored at the row; exposed so the controller action-anchor key can open it.</summary>
    public void OpenContextMenu()
    {
        if (ContextMenuItems != null)
        {
            UiContextMenu.Open(ContextMenuItems.Invoke(), (RectTransform)transform, SocialUiFactory.MenuStyle);
        }
    }

    /// <summary>Activates hover-style highlight and hover actions for controller focus too; mouse hover and controller focus combine, either keeps the row lit.</summary>
    public void SetControllerSelected(bool selected)
    {
        _controllerSelected = selected;
        ApplyHighlight();
    }

    private void ApplyHighlight()
    {
        bool lit = _hovered || _controllerSelected;
        if (_background != null)
        {
            _background.color = lit ? SocialUiFactory.HoverColor(_baseColor) : _baseColor;
        }

        // Compared first to avoid redundant SetActive calls on every highlight change.
        if (HoverActions != null && HoverActions.activeSelf != lit)
        {
            HoverActions.SetActive(lit);
        }
    }
}
