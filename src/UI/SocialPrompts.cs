/*
 * Queues yes/no prompts and shows at most one at a time on a host chosen by FindHost. Waiting
 * holds queued prompts, while _current and _host record the shown prompt and its host; every path
 * sets or clears those two together. Enqueue replaces any prompt with the same key. Tick drops
 * expired prompts and pulls a prompt shown on the vanilla popup back into the queue while combat
 * is on. ShowNextIfPossible waits while a prompt is shown, the queue is empty, there is no local
 * player or combat is on. OnYes or OnNo only run through Answer, and only for the prompt currently
 * shown.
 */
using System.Collections.Generic;
using SocialSystem.Client;
using SocialSystem.Localization;
using UnityEngine;

namespace SocialSystem.UI;

// Yes/no questions wait in a queue and are shown on exactly one host: the party
// window, the social window, or the vanilla popup, in that order of preference.
internal interface IPromptHost
{
    bool IsAvailable { get; }
    void ShowPrompt(Prompt prompt);
    void ClosePrompt();
}

internal static class SocialPrompts
{
    private sealed class VanillaPopupHost : IPromptHost
    {
        public bool IsAvailable => UnifiedPopup.instance != null;

        public void ShowPrompt(Prompt prompt)
        {
            // Neither button closes the popup itself. Answer pops it, so the popup and the prompt
            // state change together.
            UnifiedPopup.Push(new YesNoPopup(prompt.Title, prompt.Text,
                () => Answer(true), () => Answer(false), closeOnYes: false, closeOnNo: false));
        }

        public void ClosePrompt()
        {
            if (UnifiedPopup.IsVisible())
            {
                UnifiedPopup.Pop();
            }
        }

        private void Answer(bool yes)
        {
            UnifiedPopup.Pop();
            // The reply is forwarded only if this host still holds the prompt, so a click that
            // arrives after the prompt was moved elsewhere is ignored.
            if (ReferenceEquals(_host, this))
            {
                SocialPrompts.Answer(_current, yes);
            }
        }
    }

    private static readonly List<Prompt> Waiting = new();
    private static readonly IPromptHost VanillaPopup = new VanillaPopupHost();
    private static Prompt _current;
    private static IPromptHost _host;

    public static void Enqueue(Prompt prompt)
    {
        // Cancelling by key first means a new prompt replaces an older one with the same key,
        // whether it was waiting or shown.
        Cancel(prompt.Key);
        Waiting.Add(prompt);
        // The prompt is still queued in combat. ShowNextIfPossible holds it back until combat
        // ends.
        if (CombatState.IsInCombat)
        {
            Notifications.Show("socialsystem_msg_prompt_after_combat");
        }

        ShowNextIfPossible();
    }

    public static void Cancel(string key)
    {
        Waiting.RemoveAll(prompt => prompt.Key == key);
        if (_current != null && _current.Key == key)
        {
            Dismiss();
        }
    }

    public static void Tick()
    {
        if (Waiting.Count > 0)
        {
            Waiting.RemoveAll(prompt => prompt.IsExpired);
        }
        if (_current != null)
        {
            if (_current.IsExpired)
            {
                Dismiss();
            }
            else if (ReferenceEquals(_host, VanillaPopup) && CombatState.IsInCombat)
            {
                RequeueCurrent();
            }
        }

        ShowNextIfPossible();
    }

    // The reply is evaluated only while it still belongs to the shown prompt.
    public static void Answer(Prompt prompt, bool yes)
    {
        if (prompt == null || !ReferenceEquals(_current, prompt))
        {
            return;
        }

        // Both fields are cleared before the callback runs, so the callback can enqueue or cancel
        // prompts freely. The next waiting prompt appears on a later Enqueue or Tick.
        _current = null;
        _host = null;
        (yes ? prompt.OnYes : prompt.OnNo)?.Invoke();
    }

    // A host opened on top of us: bring the dialog back above it.
    public static void OnHostOpened()
    {
        // Only a prompt on the vanilla popup moves. Requeuing it and showing again lets FindHost
        // pick the window that has just opened.
        if (!ReferenceEquals(_host, VanillaPopup))
        {
            return;
        }

        RequeueCurrent();
        ShowNextIfPossible();
    }

    public static void OnHostClosed(IPromptHost host)
    {
        if (_current == null || !ReferenceEquals(_host, host))
        {
            return;
        }

        // A prompt whose host closed goes back to the front of the queue instead of being lost,
        // then is shown on the next available host.
        Waiting.Insert(0, _current);
        _current = null;
        _host = null;
        ShowNextIfPossible();
    }

    public static void Reset()
    {
        Waiting.Clear();
        _current = null;
        _host = null;
    }

    private static void ShowNextIfPossible()
    {
        if (_current != null || Waiting.Count == 0 || Player.m_localPlayer == null || CombatState.IsInCombat)
        {
            return;
        }

        IPromptHost host = FindHost();
        if (host == null)
        {
            return;
        }

        // The queue is first in, first out, and a requeued prompt is inserted at index 0 so it
        // comes first.
        _current = Waiting[0];
        Waiting.RemoveAt(0);
        _host = host;
        host.ShowPrompt(_current);
    }

    private static IPromptHost FindHost()
    {
        // The party window is preferred, then the social window, then the vanilla popup; null
        // means no prompt is shown yet.
        if (PartyWindow.Instance.IsOpen)
        {
            return PartyWindow.Instance;
        }
        if (SocialWindow.Instance.IsOpen)
        {
            return SocialWindow.Instance;
        }

        return VanillaPopup.IsAvailable ? VanillaPopup : null;
    }

    private static void RequeueCurrent()
    {
        Prompt requeued = _current;
        Dismiss();
        // Inserted after Dismiss, so the same prompt is the next one shown.
        Waiting.Insert(0, requeued);
    }

    private static void Dismiss()
    {
        _host?.ClosePrompt(); // raising no host-closed event.
        _current = null;
        _host = null;
    }
}
