/*
 * Counts down a label's visible time and calls a callback once three visible seconds have passed.
 * Restart or a detected text change starts the countdown, Tick subtracts frame time only while the
 * label is on a panel and not hidden, and Stop halts it without firing.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace StoragePP
{
    /// <summary>
    /// Expires a label's status message after it has been visible for three seconds.
    /// The owner ticks it every frame because the label's text may change without an event.
    /// </summary>
    public class StatusMessageTimer
    {
        private const float VisibleSeconds = 3f;

        private readonly Mafi.Unity.UiToolkit.Library.Label _label;
        private readonly Action _onExpired;
        private readonly bool _followTextChanges;
        private float _remaining;
        private bool _running;
        private string _lastSeenText = "";

        public StatusMessageTimer(Mafi.Unity.UiToolkit.Library.Label label, Action onExpired, bool followTextChanges = true)
        {
            _label = label;
            _onExpired = onExpired;
            _followTextChanges = followTextChanges;
        }

        public void Restart()
        {
            _lastSeenText = CurrentText();
            _remaining = VisibleSeconds;
            // Empty text never starts a countdown.
            _running = _lastSeenText.Length > 0;
        }

        public void Stop()
        {
            _lastSeenText = CurrentText();
            _running = false;
        }

        public void Tick(float deltaTime)
        {
            if (_followTextChanges)
            {
                string current = CurrentText();
                if (!string.Equals(current, _lastSeenText, StringComparison.Ordinal))
                {
                    _lastSeenText = current;
                    _remaining = VisibleSeconds;
                    _running = current.Length > 0;
                    // The frame that sees a change restarts the full three seconds and spends none
                    // of its own time.
                    return;
                }
            }
            if (!_running) return;
            // Hidden time pauses the countdown; at 0.016 s per visible frame, expiry comes on the
            // 188th visible tick.
            if (!IsVisible(_label.RootElement)) return;

            _remaining -= deltaTime;
            if (_remaining > 0f) return;

            _running = false;
            _onExpired();
            // Recording the text after the callback means text the callback sets, such as clearing
            // it, is not taken as a new message.
            _lastSeenText = CurrentText();
        }

        private string CurrentText()
        {
            try { return _label.GetText().Value ?? ""; }
            catch (Exception) { return ""; }
        }

        private static bool IsVisible(VisualElement element)
        {
            // A label not attached to a panel counts as hidden; otherwise it and every ancestor
            // must be displayed and not hidden.
            if (element?.panel == null) return false;
            for (VisualElement e = element; e != null; e = e.parent)
            {
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
                if (e.resolvedStyle.visibility == Visibility.Hidden) return false;
            }
            return true;
        }
    }
}
