/*
 * Describes icon actions for a list row and lays them out as a strip of icon buttons under one
 * holder object. The holder is sized to fit exactly the buttons and their gaps and is pinned to
 * the row's right edge. Each button is then placed from the holder's left edge, so the last one
 * ends flush with the holder's right side.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SocialSystem.UI;

/// <summary>One icon action shown right-aligned inside a list row.</summary>
internal readonly struct RowAction
{
    public readonly Sprite Icon;
    public readonly string Tooltip;
    public readonly Action OnClick;
    public readonly bool Enabled;

    public RowAction(Sprite icon, string tooltip, Action onClick, bool enabled = true)
    {
        Icon = icon;
        Tooltip = tooltip;
        OnClick = onClick;
        Enabled = enabled;
    }
}

/// <summary>A right-aligned group of icon action buttons, ordered left to right.</summary>
internal static class RowActions
{
    public const float IconSize = 26f;
    private const float Spacing = 6f;
    private const float RightMargin = 8f;

    /// <summary>Creates the group <paramref name="right"/> from the row's right edge, vertically centred.</summary>
    public static GameObject Create(RectTransform row, IReadOnlyList<RowAction> actions, float right = RightMargin)
    {
        var holder = new GameObject("Actions", typeof(RectTransform));
        holder.transform.SetParent(row, false);
        // The width has one gap fewer than icons, so three actions give 3 * 26 + 2 * 6 = 90.
        // Math.Max keeps an empty list at zero width instead of -6.
        float width = actions.Count * IconSize + Math.Max(0, actions.Count - 1) * Spacing;
        SocialUiFactory.Place(holder, SocialUiFactory.MiddleRight, new Vector2(-right, 0f), new Vector2(width, IconSize));

        for (int i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            // The lambda captures this iteration's copy of the action, so each button calls its
            // own handler. A null OnClick makes the click do nothing. Button i starts at i * 32
            // from the left.
            var button = SocialUiFactory.CreateIconButton(holder.transform, "Action_" + i, action.Icon,
                SocialUiFactory.MiddleLeft, new Vector2(i * (IconSize + Spacing), 0f), IconSize, () => action.OnClick?.Invoke());
            button.interactable = action.Enabled;
            SocialUiFactory.AddTooltip(button.gameObject, action.Tooltip);
        }

        return holder;
    }
}
