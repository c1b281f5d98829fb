using UnityEngine;

namespace SocialSystem.Client
{
    /// <summary>
    /// Считает, сколько секунд игрок не трогал клавиатуру и мышь.
    /// Игровой ввод не трогается; только опрос состояния устройств ввода.
    /// </summary>
    internal sealed class IdleTracker
    {
        private Vector3 _lastMousePosition;

        public float IdleSeconds { get; private set; }

        public void Reset()
        {
            IdleSeconds = 0f;
            // Storing the current position stops the first Tick from counting a stale position as
            // mouse movement.
            _lastMousePosition = Input.mousePosition;
        }

        public void Tick(float deltaTime)
        {
            var mouse = Input.mousePosition;
            // Any held key, mouse move or scroll counts as activity and resets the counter to
            // zero.
            bool active = Input.anyKey || mouse != _lastMousePosition || Input.mouseScrollDelta != Vector2.zero;
            _lastMousePosition = mouse;

            IdleSeconds = active ? 0f : IdleSeconds + deltaTime;
        }
    }
}
