namespace SocialSystem.Server
{
    // A tiny fixed-window limiter for actions a player can spam: a fresh window opens once windowSeconds
    // have passed since the last window started.
    internal struct FloodGuard
    {
        private float _windowStart;
        private int _inWindow;
        private bool _started;

        /// <summary>
        /// With 5 actions per 5 s and a window opened at t=10, a sixth call at t=14.9 is refused.
        /// The reset test is strictly greater, so a call at t=15.0 is still refused and one at
        /// t=15.1 opens a new window. Refused calls do not count.
        /// </summary>
        public bool TryConsume(float now, int maxActions, float windowSeconds)
        {
            if (!_started || now - _windowStart > windowSeconds)
            {
                _started = true;
                _windowStart = now;
                _inWindow = 0;
            }

            if (_inWindow >= maxActions)
                return false;
            _inWindow++;
            return true;
        }
    }
}
