/*
 * Renders one item model into an offscreen texture using a private rig that is parked at
 * (0,-900,0) and kept across scene loads. Make builds the rig on first use: a camera drawing into
 * a 1280x720 render texture, and four point lights. Show receives a key and a factory. It rebuilds
 * the model only when the key changes or no model exists. On every call it advances the spin,
 * recentres the model, places the camera to fit the model's size and rescales the lights, so the
 * caller repeats it each frame while the preview is visible. Hide stops rendering, and Unload
 * destroys everything so the next Show starts over.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using S2_AR.WoodKit;

namespace ArsenalMod;

/// Renders item models to an offscreen texture.
/// One rig with its own camera and lights, placed far below the world.
internal static class Preview
{
    private static RenderTexture _rt;
    private static GameObject _rig;
    private static GameObject _shown;
    private static string _key;
    private static bool _dragging;
    private static float _dragX;
    /// <summary>
    /// Current spin angle in degrees. Show adds to it automatically, and Drag changes it while the
    /// mouse is held.
    /// </summary>
    internal static float _yaw = 200f;
    private static readonly Vector3 Stage = new Vector3(0, -900, 0);

    internal static Camera _cam;
    public static void Show(string key, Func<GameObject> make, float size)
    {
        Make();
        // A null model also re-enters this block, so a factory that throws or returns null is
        // tried again on every call.
        if (_key != key || _shown == null)
        {
            if (_shown != null) UnityEngine.Object.Destroy(_shown);
            _shown = null;
            _key = key;
            try { _shown = make(); } catch { _shown = null; }
            if (_shown != null)
            {
                _shown.transform.SetParent(_rig.transform, false);
                _shown.SetActive(true);
                // Colliders are stripped so the copy takes no part in collisions or raycasts.
                foreach (var c in _shown.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            }
            // The 0.05 floor keeps the camera distance and light reach from collapsing to zero.
            _size = Mathf.Max(0.05f, size);
            Version = -1;
        }
        if (_shown == null) return;

        // The model turns 22 degrees per second on unscaled time, so it still spins when the time
        // scale is zero.
        if (!_dragging) _yaw += Time.unscaledDeltaTime * 22f;

        var bb = ArsModels.LocalBounds(_shown);
        // The -8 degree tilt is applied first in local terms, then the yaw.
        _shown.transform.localRotation = Quaternion.Euler(0, _yaw, 0) * Quaternion.Euler(-8f, 0, 0);
        // Offsets the model so the rotated centre reported by ArsModels.LocalBounds lands on the
        // rig origin, which keeps the spin about the model's middle.
        _shown.transform.localPosition = -(_shown.transform.localRotation * bb.center);

        // Distance at which a height of 1.1 times size fills the vertical field of view. With fov
        // 24 and size 1, tan 12 degrees is about 0.2126, so d is about 2.59, and the camera sits
        // at (0, 0.12, -2.59) looking at the origin.
        float d = _size * 0.55f / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _cam.transform.localPosition = new Vector3(0f, _size * 0.12f, -d);
        _cam.transform.localRotation = Quaternion.LookRotation(-_cam.transform.localPosition, Vector3.up);

        // Lights scale from their base values on every call, so repeated calls never compound. For
        // size 0.2, reach is 0.35, the first light moves to 0.56 times (-0.7,0.8,-1.1) and its
        // range becomes 2.1.
        float reach = Mathf.Max(0.35f, _size);
        foreach (var l in Lights)
        {
            if (l.Item1 == null) continue;
            l.Item1.localPosition = l.Item2 * reach * 1.6f;
            var lt = l.Item1.GetComponent<Light>();
            if (lt != null) { lt.range = 6f * reach; lt.intensity = l.Item3; }
        }
        _cam.enabled = true;
    }

    /// Spins the displayed model while you drag with the mouse.
    public static void Drag(bool down, float mouseX)
    {
        // The first pressed call only records X. Later pressed calls subtract 0.4 degrees per unit
        // of movement since the previous call. A release ends the drag, and automatic spin
        // resumes.
        if (down && !_dragging) { _dragging = true; _dragX = mouseX; }
        else if (down) { _yaw -= (mouseX - _dragX) * 0.4f; _dragX = mouseX; }
        else _dragging = false;
    }

    private static float _size = 1f;
    public static int Version = -1;
    public static void Hide()
    {
        // The rig and texture are kept, so a later Show reuses them. Clearing the key forces the
        // model to be rebuilt.
        if (_cam != null) _cam.enabled = false;
        if (_shown != null) UnityEngine.Object.Destroy(_shown);
        _shown = null;
        _key = null;
    }

    /// <summary>
    /// Each entry holds a light's transform, its base offset and its base intensity, and Show
    /// scales from these.
    /// </summary>
    private static readonly List<(Transform, Vector3, float)> Lights = new List<(Transform, Vector3, float)>();

    private static void Light(Vector3 at, float intensity, Color c)
    {
        var go = new GameObject("ar_PreviewLight");
        go.transform.SetParent(_rig.transform, false);
        go.transform.localPosition = at;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        // The range of 6 is only a starting value, because Show overwrites range and intensity.
        l.range = 6f;
        l.intensity = intensity;
        l.color = c;
        l.shadows = LightShadows.None;
        Lights.Add((go.transform, at, intensity));
    }

    public static void Unload()
    {
        Hide();
        if (_rig != null) UnityEngine.Object.Destroy(_rig);
        // Release frees the texture's GPU contents before the asset itself is destroyed.
        if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
        // The light transforms died with the rig, so their entries are dropped. Nulling _rig lets
        // Make rebuild on demand.
        Lights.Clear();
        _rig = null; _rt = null; _cam = null;
    }

    public static Texture Texture => _rt;
    public static GameObject Shown => _shown;

    private static void Make()
    {
        if (_rig != null) return;
        _rig = new GameObject("ar_PreviewRig");
        UnityEngine.Object.DontDestroyOnLoad(_rig);
        _rig.transform.position = Stage;

        // 24-bit depth buffer with 4x multisampling.
        _rt = new RenderTexture(1280, 720, 24) { antiAliasing = 4, name = "ar_Preview" };
        _rt.Create();

        var camGo = new GameObject("ar_PreviewCam");
        camGo.transform.SetParent(_rig.transform, false);
        _cam = camGo.AddComponent<Camera>();
        _cam.targetTexture = _rt;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.backgroundColor = new Color(0.075f, 0.07f, 0.065f, 1f);
        _cam.fieldOfView = 24f;
        _cam.nearClipPlane = 0.02f;
        _cam.farClipPlane = 30f;
        // The camera stays off until Show first has a model, so an idle rig renders nothing.
        _cam.enabled = false;

        // Four tinted lights at fixed base offsets around the origin, of strength 9, 5, 6 and 2.5.
        Light(new Vector3(-0.7f, 0.8f, -1.1f), 9f, new Color(1f, 0.95f, 0.88f));
        Light(new Vector3(0.9f, 0.3f, -0.8f), 5f, new Color(0.75f, 0.85f, 1f));
        Light(new Vector3(0.1f, 0.9f, 0.9f), 6f, new Color(1f, 0.88f, 0.75f));
        Light(new Vector3(0f, -0.8f, -0.6f), 2.5f, new Color(0.9f, 0.9f, 1f));
    }
}
