using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SocialSystem.UI.Gamepad
{
    /// <summary>
    /// Explicit directional links for the social screens: lines handed over in visual order, so reading
    /// order falls out. Left and right walk their line and stop at the ends; up and down move to the
    /// neighbouring line.
    /// </summary>
    internal sealed class GamepadNavigation
    {
        private readonly List<Line> _lines = new();
        private readonly List<Selectable> _buffer = new();

        public void Clear() => _lines.Clear();

        /// <summary>A line of its own, for entries that are not rows.</summary>
        public Selectable AddLine(params Selectable[] entries)
        {
            Line line = new(isRow: false);
            foreach (Selectable entry in entries)
            {
                // Only active, interactable entries are kept; a line left empty is dropped.
                if (entry != null && entry.gameObject.activeInHierarchy && entry.IsInteractable())
                    line.Entries.Add(entry);
            }
            return Add(line);
        }

        /// <summary>One row per active child of the content; returns the first entry placed.</summary>
        public Selectable AddRows(RectTransform content)
        {
            if (!content.gameObject.activeInHierarchy) return null;

            Selectable first = null;
            for (int i = 0; i < content.childCount; i++)
            {
                Transform row = content.GetChild(i);
                // Only the row's own active flag is checked; the content's flag was checked above.
                if (!row.gameObject.activeSelf) continue;

                Line line = new(isRow: true);
                // Rows keep inactive children that are interactable.
                row.GetComponentsInChildren(true, _buffer);
                foreach (Selectable entry in _buffer)
                {
                    if (entry.interactable) line.Entries.Add(entry);
                }

                Selectable placed = Add(line);
                // Rows with no entries are skipped, so first is the first row that has one.
                first ??= placed;
            }

            // Cleared so the buffer holds no references between calls.
            _buffer.Clear();
            return first;
        }

        /// <summary>
        /// Run after all lines are added. X positions are read now, so call it again after the
        /// layout changes.
        /// </summary>
        public void Apply()
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                List<Selectable> entries = _lines[i].Entries;
                for (int c = 0; c < entries.Count; c++)
                {
                    Selectable entry = entries[c];
                    entry.navigation = new Navigation
                    {
                        mode = Navigation.Mode.Explicit,
                        selectOnUp = i > 0 ? Pick(_lines[i - 1], entry) : null,
                        selectOnDown = i < _lines.Count - 1 ? Pick(_lines[i + 1], entry) : null,
                        selectOnLeft = c > 0 ? entries[c - 1] : null,
                        selectOnRight = c < entries.Count - 1 ? entries[c + 1] : null
                    };
                }
            }
        }

        private Selectable Add(Line line)
        {
            // Empty lines are never stored, so Pick always gets at least one entry and up or down
            // skip past them.
            if (line.Entries.Count == 0) return null;
            _lines.Add(line);
            return line.Entries[0];
        }

        /// <summary>A row is entered at its first entry; any other line at its entry nearest in X.</summary>
        private static Selectable Pick(Line line, Selectable from)
        {
            List<Selectable> entries = line.Entries;
            if (line.IsRow || entries.Count == 1) return entries[0];

            float x = CenterX(from);
            Selectable best = entries[0];
            for (int i = 1; i < entries.Count; i++)
            {
                // Strictly less, so on a tie the earlier entry wins.
                if (Mathf.Abs(CenterX(entries[i]) - x) < Mathf.Abs(CenterX(best) - x))
                    best = entries[i];
            }
            return best;
        }

        private static float CenterX(Selectable selectable)
        {
            RectTransform rect = (RectTransform)selectable.transform;
            // World-space X, so entries under different parents compare.
            return rect.TransformPoint(rect.rect.center).x;
        }

        /// <summary>
        /// Copies of a Line share the same list.
        /// </summary>
        private readonly struct Line
        {
            public readonly List<Selectable> Entries;
            public readonly bool IsRow;

            public Line(bool isRow)
            {
                Entries = new List<Selectable>();
                IsRow = isRow;
            }
        }
    }
}
