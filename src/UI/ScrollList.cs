/*
 * Bundles a scroll view's root object, its content rect and its ScrollRect into one read-only
 * value so they travel together.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI;

internal readonly struct ScrollList
{
    public readonly GameObject Root;
    public readonly RectTransform Content;
    public readonly ScrollRect Scroll;

    public ScrollList(GameObject root, RectTransform content, ScrollRect scroll)
    {
        Root = root;
        Content = content;
        Scroll = scroll;
    }
}
