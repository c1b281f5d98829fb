/*
 * Forces the player's map position private while invisible, and restores the previous choice
 * afterwards.
 */
using BepInEx;

namespace SocialSystem.Client
{
    /// <summary>
    /// Пока игрок невидим, его позиция на карте принудительно скрыта; затем прежняя настройка восстанавливается.
    /// </summary>
    internal sealed class MapVisibilityGuard
    {
        private bool _forcedPrivate;
        private bool _publicBefore;

        public void Apply(bool invisible)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;

            if (!invisible) { Restore(); return; }

            // The original setting is captured only on the first forced call, so repeated calls do
            // not overwrite it with the forced false value.
            if (!_forcedPrivate)
            {
                _publicBefore = net.IsReferencePositionPublic();
                _forcedPrivate = true;
            }

            if (net.IsReferencePositionPublic())
                net.SetPublicReferencePosition(false);
        }

        public void Restore()
        {
            // Does nothing unless this guard forced privacy itself.
            if (!_forcedPrivate) return;

            _forcedPrivate = false;
            if (ZNet.instance != null)
                ZNet.instance.SetPublicReferencePosition(_publicBefore);
        }
    }
}
