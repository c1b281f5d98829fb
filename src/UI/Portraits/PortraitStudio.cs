/*
 * Turns an Appearance into a round sprite Size pixels wide and caches it by Appearance. Get
 * returns a cached sprite at once; otherwise it queues the appearance, records the caller's
 * callback, builds the rig on first use and enables the rig's runner. Step works on one appearance
 * at a time: Dress puts it on the hidden player clone, and after SettleFrames Shoot renders it
 * under temporarily overridden render settings. The pixels come back through OnReadback or
 * ReadNow, then Finish cuts the circle and builds the sprite, and Deliver caches it and calls
 * every waiter. _shooting and _reading decide which step Step takes.
 */
using System;
using System.Collections.Generic;
using SocialSystem.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace SocialSystem.UI.Portraits
{
    /// <summary>
    /// Renders avatars into icon-sized, circle-cut sprites with a shared, off-stage player rig.
    /// </summary>
    internal static class PortraitStudio
    {
        // The layer the rig renders on; the camera and its light see nothing else.
        private const int Layer = 31;
        /// <summary>
        /// The render target, the Pixels buffer, CircleAlpha and every sprite all use this edge
        /// length, so they must agree.
        /// </summary>
        private const int Size = 128;
        /// <summary>
        /// Deliver trims after each insertion, so the cache holds at most this many sprites.
        /// </summary>
        private const int CacheLimit = 64;
        // Frames a newly dressed model waits before it is shot.
        private const int SettleFrames = 2;

        /// <summary>
        /// With the clone placed unrotated, a yaw of 180 plus this angle puts the camera in front
        /// of the model, looking back at it from 25 degrees off-axis.
        /// </summary>
        private const float CameraYaw = 25f;
        private const float CameraDistance = 1.15f;
        private const float CameraFieldOfView = 22f;

        // Far below anything a player reaches.
        private static readonly Vector3 Stage = new(0f, -10000f, 0f);
        /// <summary>
        /// Lifts the aim point 0.08 above the head bone.
        /// </summary>
        private static readonly Vector3 HeadCenterOffset = new(0f, 0.08f, 0f);
        // The rig lights the bust with its own sun; the environment's is masked off while it renders.
        private static readonly Color SunColor = new(1.15f, 1.02f, 0.85f);
        private static readonly Vector3 SunDirection = new Vector3(-0.4f, -0.6f, -0.7f).normalized;
        private static readonly Color AmbientColor = new(0.42f, 0.38f, 0.34f);
        private static readonly int WetId = Shader.PropertyToID("_Wet");

        /// <summary>
        /// Holds finished sprites, each stamped with a use counter that eviction relies on.
        /// </summary>
        private static readonly Dictionary<Appearance, Entry> Cache = new();
        /// <summary>
        /// Each appearance appears here at most once, because Get enqueues only when it creates
        /// that appearance's callback list.
        /// </summary>
        private static readonly Queue<Appearance> Waiting = new();
        /// <summary>
        /// An appearance has a list here from its first request until Deliver or Reset.
        /// </summary>
        private static readonly Dictionary<Appearance, List<Action>> Callbacks = new();
        /// <summary>
        /// Reused by every shot; either read path fills it and Finish consumes it.
        /// </summary>
        private static readonly Color32[] Pixels = new Color32[Size * Size];
        private static readonly byte[] CircleAlpha = SocialIcons.CircleAlpha(Size);

        private static GameObject _rig;
        private static PortraitRunner _runner;
        private static GameObject _model;
        private static VisEquipment _vis;
        private static Animator _animator;
        private static Transform _head;
        private static Camera _camera;
        private static Light _light;
        private static RenderTexture _target;
        /// <summary>
        /// Increases on every cache hit and delivery, so the smallest LastUse marks the least
        /// recently used entry.
        /// </summary>
        private static int _uses;
        /// <summary>
        /// _shooting is true from Dress until Finish, or until Reset when no read-back is pending.
        /// </summary>
        private static bool _shooting;
        /// <summary>
        /// _reading is true while an asynchronous read-back is pending.
        /// </summary>
        private static bool _reading;
        private static Appearance _current;
        private static int _dressedFrame;

        private sealed class Entry
        {
            public Sprite Sprite;
            public int LastUse;
        }

        public static Sprite Get(Appearance appearance, Action onReady)
        {
            // Unknown appearances and headless runs get no portrait and are never queued.
            if (!appearance.IsKnown || M2Core.UI.UiScene.IsHeadless) return null;

            if (Cache.TryGetValue(appearance, out Entry hit))
            {
                hit.LastUse = ++_uses;
                return hit.Sprite;
            }

            // A repeat request for a pending appearance only adds its callback, so the queue keeps
            // a single entry.
            if (!Callbacks.TryGetValue(appearance, out List<Action> waiters))
            {
                waiters = new List<Action>();
                Callbacks[appearance] = waiters;
                Waiting.Enqueue(appearance);
            }
            if (onReady != null) waiters.Add(onReady);

            // If no player prefab exists yet, the request stays queued with the runner off, and a
            // later Get tries to build the rig again.
            if (EnsureRig()) _runner.enabled = true;
            return null;
        }

        /// <summary>Advances the queue by one frame; the runner is paused itself once there is nothing left.</summary>
        internal static void Step()
        {
            // The read-back is asynchronous; until it lands there is nothing to render and nothing to do.
            if (_reading) return;

            if (!_shooting)
            {
                if (Waiting.Count == 0) { _runner.enabled = false; return; }
                Dress(Waiting.Dequeue());
                return;
            }

            // If Dress ran on frame 100, then with SettleFrames at 2 the shot is taken on frame
            // 102 or later.
            if (Time.frameCount - _dressedFrame < SettleFrames) return;
            Shoot();
        }

        private static void Dress(Appearance appearance)
        {
            _current = appearance;
            _shooting = true;
            _dressedFrame = Time.frameCount;

            _vis.SetModel(appearance.Model);
            _vis.SetSkinColor(appearance.SkinColor);
            _vis.SetHairColor(appearance.HairColor);
            _vis.SetHairItem(appearance.HairHash);
            _vis.SetBeardItem(appearance.BeardHash);
            _vis.SetHelmetItem(appearance.HelmetHash);
            _vis.SetChestItem(appearance.ChestHash);
            _vis.SetShoulderItem(appearance.ShoulderHash, appearance.ShoulderVariant, appearance.ShoulderQuality);

            // The model stays active from here until the finally block in Shoot.
            _model.SetActive(true);
            // Update(0f) applies the Movement pose right away instead of waiting for the next
            // animator tick.
            _animator.Play("Movement");
            _animator.Update(0f);
        }

        private static void Shoot()
        {
            // Runs on every shot so that objects added under the model while dressing also render
            // on Layer, the only layer the camera sees.
            SetLayer(_model.transform);
            Quaternion look = Quaternion.Euler(0f, 180f + CameraYaw, 0f);
            Vector3 aim = _head.position + HeadCenterOffset;
            // Places the camera CameraDistance back along its view direction from the aim point,
            // so it looks straight at that point.
            _camera.transform.SetPositionAndRotation(aim - look * Vector3.forward * CameraDistance, look);

            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // Written back below.
            int cullingMask = sun != null ? sun.cullingMask : 0;
            // Every global the render changes is saved here, and the finally block restores each
            // one even if Render throws.
            bool fog = RenderSettings.fog;
            AmbientMode ambientMode = RenderSettings.ambientMode;
            Color ambientLight = RenderSettings.ambientLight;
            float wet = Shader.GetGlobalFloat(WetId);

            try
            {
                _light.gameObject.SetActive(true);
                if (sun != null) sun.cullingMask &= ~(1 << Layer);
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = AmbientColor;
                // A lit surface rained on goes glossy, and the sky shows in it.
                Shader.SetGlobalFloat(WetId, 0f);

                // Renders once into _target. The camera stays disabled, so this is the only time
                // it draws.
                _camera.Render();
            }
            finally
            {
                _light.gameObject.SetActive(false);
                if (sun != null) sun.cullingMask = cullingMask;
                RenderSettings.fog = fog;
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambientLight;
                Shader.SetGlobalFloat(WetId, wet);
                _model.SetActive(false);
            }

            // Until OnReadback runs, _reading makes Step return early. Without async read-back
            // support, the pixels are read synchronously in this frame.
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                _reading = true;
                AsyncGPUReadback.Request(_target, 0, TextureFormat.RGBA32, OnReadback);
            }
            else ReadNow();
        }

        private static void OnReadback(AsyncGPUReadbackRequest request)
        {
            _reading = false;
            // A failed request falls back to reading _target synchronously.
            if (request.hasError) { ReadNow(); return; }

            request.GetData<Color32>().CopyTo(Pixels);
            Finish();
        }

        // The synchronous fallback, for when the asynchronous read-back is unavailable or failed.
        private static void ReadNow()
        {
            // ReadPixels reads from the active render target, so _target is made active for the
            // read and the previous target is restored.
            RenderTexture previous = RenderTexture.active;
            Texture2D shot = new(Size, Size, TextureFormat.RGBA32, false);
            RenderTexture.active = _target;
            shot.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            RenderTexture.active = previous;
            Array.Copy(shot.GetPixels32(), Pixels, Pixels.Length);
            UnityEngine.Object.Destroy(shot);

            Finish();
        }

        private static void Finish()
        {
            CutCircle(Pixels);

            Texture2D texture = new(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "SocialSystem_Portrait"
            };
            texture.SetPixels32(Pixels);
            // Uploads without mipmaps and drops the CPU-side copy of the pixels.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            // Cleared before Deliver, so the next Step dresses the next queued appearance.
            _shooting = false;
            // Pivot at the centre, 100 pixels per unit.
            Deliver(_current, Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f));
        }

        private static void CutCircle(Color32[] pixels)
        {
            // Replaces each pixel's alpha with the precomputed circle mask and leaves the rendered
            // colour as it is.
            for (int i = 0; i < pixels.Length; i++) pixels[i].a = CircleAlpha[i];
        }

        private static void Deliver(Appearance appearance, Sprite sprite)
        {
            // The new entry gets the highest stamp, so TrimCache never evicts it in this call.
            Cache[appearance] = new Entry { Sprite = sprite, LastUse = ++_uses };
            TrimCache();

            if (!Callbacks.TryGetValue(appearance, out List<Action> waiters)) return;
            // The list is removed before the callbacks run, so a callback that calls Get hits the
            // cache instead of queuing again.
            Callbacks.Remove(appearance);
            foreach (Action waiter in waiters) waiter();
        }

        private static void TrimCache()
        {
            // Runs after each insertion, so at most one entry needs removing; the 65th sprite, for
            // example, evicts the entry with the smallest LastUse.
            if (Cache.Count <= CacheLimit) return;

            Appearance stalest = default;
            int oldest = int.MaxValue;
            foreach (KeyValuePair<Appearance, Entry> pair in Cache)
            {
                if (pair.Value.LastUse >= oldest) continue;
                oldest = pair.Value.LastUse;
                stalest = pair.Key;
            }
            Cache.Remove(stalest);
        }

        /// <summary>Drops the queue and everyone waiting on it.</summary>
        public static void Reset()
        {
            Waiting.Clear();
            Callbacks.Clear();
            // A read-back already in flight finishes the shot itself.
            if (!_reading) _shooting = false;
        }

        // ----- The rig ---------------------------------------------------------------

        private static bool EnsureRig()
        {
            if (_rig != null) return true;

            GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (prefab == null) return false;

            _rig = new GameObject("SocialSystem_PortraitStudio");
            _rig.transform.position = Stage;

            // The clone is made with network init switched off, so it never registers as a networked object.
            bool forceDisableInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                // The clone is parented to the rig and placed at Stage.
                _model = UnityEngine.Object.Instantiate(prefab, Stage, Quaternion.identity, _rig.transform);
            }
            finally { ZNetView.m_forceDisableInit = forceDisableInit; }

            // The clone still lists itself among the world's players and characters; take it back out.
            Player player = _model.GetComponent<Player>();
            Player.s_players.Remove(player);
            Character.s_characters.Remove(player);

            // Everything but the equipment visuals is switched off, so what stays are the meshes and the renderers.
            UnityEngine.Object.Destroy(_model.GetComponent<Rigidbody>());
            foreach (MonoBehaviour behaviour in _model.GetComponents<MonoBehaviour>())
            {
                if (!(behaviour is VisEquipment)) behaviour.enabled = false;
            }
            foreach (CharacterAnimEvent anim in _model.GetComponentsInChildren<CharacterAnimEvent>(true))
                anim.enabled = false;

            _vis = _model.GetComponent<VisEquipment>();
            _animator = _model.GetComponentInChildren<Animator>();
            // Always animate, or the bones freeze while the model is off-screen.
            _animator.updateMode = AnimatorUpdateMode.Normal;
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            foreach (SkinnedMeshRenderer smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.updateWhenOffscreen = true;
            // Shoot aims the camera at this bone.
            _head = Utils.GetBoneTransform(_animator, HumanBodyBones.Head);

            SetLayer(_model.transform);
            // Stays inactive except between Dress and the end of Shoot.
            _model.SetActive(false);

            // A render target left from an earlier rig is reused.
            if (_target == null)
            {
                _target = new RenderTexture(Size, Size, 16, RenderTextureFormat.ARGB32)
                {
                    name = "SocialSystem_PortraitTarget"
                };
            }

            GameObject cameraObject = new("Camera");
            cameraObject.transform.SetParent(_rig.transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            // Disabled so that it draws only when Shoot calls Render.
            _camera.enabled = false;
            _camera.cullingMask = 1 << Layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            // The background fills the frame behind the bust. CutCircle later sets every pixel's
            // alpha from the mask, including the background's.
            _camera.backgroundColor = AvatarView.FaceColor;
            _camera.renderingPath = RenderingPath.Forward;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.fieldOfView = CameraFieldOfView;
            // The clip range of 0.05 to 5 contains the 1.15 camera distance.
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 5f;
            _camera.targetTexture = _target;

            GameObject lightObject = new("Light");
            lightObject.transform.SetParent(_rig.transform, false);
            lightObject.transform.rotation = Quaternion.LookRotation(SunDirection);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.color = SunColor;
            _light.intensity = 1f;
            _light.shadows = LightShadows.None;
            // Lights only Layer, and stays inactive except during Shoot.
            _light.cullingMask = 1 << Layer;
            lightObject.SetActive(false);

            // Added last, so Get can enable it as soon as EnsureRig returns true.
            _runner = _rig.AddComponent<PortraitRunner>();
            return true;
        }

        private static void SetLayer(Transform root)
        {
            // Walks the whole hierarchy recursively, so every descendant ends up on Layer.
            root.gameObject.layer = Layer;
            for (int i = 0; i < root.childCount; i++) SetLayer(root.GetChild(i));
        }
    }
}
