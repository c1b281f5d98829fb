using SocialSystem.Client;
using SocialSystem.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI;

/// <summary>A player's current ready answer as an icon — green for ready, red for not ready, a yellow "?" while pending.</summary>
internal sealed class ReadyIndicator
{
    /// <summary>
    /// Also used outside this class, so changing these recolours other places that show ready
    /// answers.
    /// </summary>
    public static readonly Color ReadyColor = new(0.45f, 0.85f, 0.35f);
    public static readonly Color NotReadyColor = new(0.9f, 0.3f, 0.25f);

    private static readonly Color PendingColor = new(0.95f, 0.78f, 0.3f);
    private static readonly Color EdgeColor = new(0f, 0f, 0f, 0.9f);

    private readonly GameObject _root;
    private readonly Image _icon;
    private readonly Text _pending;

    private ReadyIndicator(GameObject root, Image icon, Text pending)
    {
        _root = root;
        _icon = icon;
        _pending = pending;
    }

    /// <summary>Creates a hidden indicator of the given size, anchored at <paramref name="anchor"/> plus <paramref name="position"/>.</summary>
    public static ReadyIndicator Create(Transform parent, Vector2 anchor, Vector2 position, float size)
    {
        var root = new GameObject("Ready", typeof(RectTransform));
        root.transform.SetParent(parent, false);
        SocialUiFactory.Place(root, anchor, position, new Vector2(size, size));

        var icon = SocialUiFactory.CreateImage(root.transform, "Icon", Color.white,
            SocialUiFactory.Center, Vector2.zero, new Vector2(size, size), SocialIcons.Check, raycastTarget: false);
        // The font size matches the icon and the box is a little larger so the glyph and its
        // outline are not clipped. For example, size 20 gives a 26×24 box.
        var pending = SocialUiFactory.CreateText(root.transform, "Pending", "?",
            Mathf.RoundToInt(size), PendingColor, TextAnchor.MiddleCenter,
            SocialUiFactory.Center, Vector2.zero, new Vector2(size + 6f, size + 4f));
        AddEdge(icon.gameObject);
        AddEdge(pending.gameObject);

        // Starts hidden; the first Update shows it only if a ready check is running.
        root.SetActive(false);
        return new ReadyIndicator(root, icon, pending);
    }

    /// <summary>Dark outline so the red and green answers stay readable over any background.</summary>
    public static void AddEdge(GameObject target)
    {
        var edge = target.AddComponent<Outline>();
        edge.effectColor = EdgeColor;
        edge.effectDistance = new Vector2(1.5f, -1.5f);
    }

    /// <summary>Shows the answer of <paramref name="playerId"/> from the currently running ready check, hidden outside checks.</summary>
    public void Update(SocialClient client, long playerId)
    {
        bool show = client.TryGetReadyState(playerId, out var state);
        // Compared first so the root is toggled only when visibility changes, not on every
        // refresh.
        if (_root.activeSelf != show)
        {
            _root.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        bool pending = state == ReadyState.Pending;
        // Exactly one child is visible: the "?" while pending, otherwise the icon.
        _pending.gameObject.SetActive(pending);
        _icon.gameObject.SetActive(!pending);
        if (!pending)
        {
            // Sprite and colour are set only for an answer. While pending the icon keeps its last
            // answer but stays hidden.
            bool ready = state == ReadyState.Ready;
            _icon.sprite = ready ? SocialIcons.Check : SocialIcons.Cross;
            _icon.color = ready ? ReadyColor : NotReadyColor;
        }
    }
}
