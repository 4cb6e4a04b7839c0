using System;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using S2_AR.ElleFen;
using S2_AR.WoodKit;

namespace ArsenalMod;

/// <summary>
/// Stan's Arsenal: a gun rack on a counter beside the arms dealer. Look at it and press the use key
/// to open the shop. The Blow Dart waits for this display by name and keeps its crate clear of it.
/// </summary>
internal static class Stan
{
    private static GameObject _display;
    private static BoxCollider _box;
    private static float _nextTry;
    private static int _tries;

    public static bool Here => _display != null;
    public static Vector3 Spot => _display != null ? _display.transform.position : Vector3.zero;
    /// <summary>The side that faces the customer.</summary>
    public static Vector3 Front => _display != null ? -_display.transform.forward : Vector3.forward;
    /// <summary>Set only on frames the player looks at the display.</summary>
    public static string Hint;

    public static void Reset()
    {
        if (_display != null) UnityEngine.Object.Destroy(_display);
        _display = null; _box = null; _tries = 0; _nextTry = 0; Hint = null;
    }

    public static void Update()
    {
        Hint = null;
        if (_display == null)
        {
            // Once a second, at most 60 times, once the items are registered. A failed build stops
            // the tries until Reset.
            if (Time.unscaledTime >= _nextTry && _tries < 60 && Registration.Registered)
            {
                _nextTry = Time.unscaledTime + 1f; _tries++;
                try { Build(); } catch (Exception e) { Kit.Log?.Warning("Arsenal: the display at Stan's (" + e.Message + ")."); _tries = 99; }
            }
            return;
        }
        if (ArsenalScreen.Open) return;
        var cam = PlayerSingleton<PlayerCamera>.Instance?.Camera;
        // Only while the cursor is locked, so not while another menu holds it; the look ray must
        // meet the display within 3 m.
        if (cam == null || Cursor.lockState != CursorLockMode.Locked) return;
        if (!_box.Raycast(new Ray(cam.transform.position, cam.transform.forward), out _, 3f)) return;
        Hint = "[" + FortifyApi.UseKey + "] Stan's Arsenal: guns, ammo and parts";
        if (FortifyApi.KeyDown(FortifyApi.UseKey)) ArsenalScreen.ShowShop();
    }

    private static void Build()
    {
        var arms = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Dialogue.DialogueController_ArmsDealer>();
        if (arms == null || arms.Length == 0) return;
        Transform stan = arms[0].transform;
        try { var npc = arms[0].GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>(); if (npc != null) stan = npc.transform; } catch { }
        Vector3 sp = stan.position;
        Vector3 front = stan.forward; front.y = 0; front.Normalize();
        if (front.sqrMagnitude < 0.5f) front = Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, front);
        Vector3 customerSpot = sp + front * 3.2f + Vector3.up * 1.6f;

        // The first flat, clear floor beside Stan, his left side first (the crate tries his right
        // first), turned so its front faces the customer spot.
        Vector3 pos = sp + front * 2.2f - right * 2.6f;
        Quaternion rot = Quaternion.LookRotation(-front, Vector3.up);
        bool found = false;
        foreach (float ahead in new[] { 1.6f, 2.2f, 1.0f, 2.8f })
        {
            foreach (float side in new[] { -2.2f, -3.0f, 2.2f, 3.0f, -3.8f, 3.8f })
            {
                if (!Physics.Raycast(sp + right * side + front * ahead + Vector3.up * 1.5f, Vector3.down, out var g, 3.5f, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(g.point.y - sp.y) > 0.4f) continue;
                Vector3 away = customerSpot - g.point; away.y = 0;
                if (away.sqrMagnitude < 0.3f) continue;
                Quaternion r = Quaternion.LookRotation(-away.normalized, Vector3.up);
                // The display's own box, from 5 cm above the floor up.
                if (Physics.CheckBox(g.point + Vector3.up * 1.1f, new Vector3(0.65f, 1.05f, 0.35f), r, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                pos = g.point; rot = r; found = true;
                break;
            }
            if (found) break;
        }

        _display = new GameObject("ar_StansArsenal");
        var t = _display.transform;
        t.SetPositionAndRotation(pos, rot);
        FortifyApi.Part(t, PrimitiveType.Cube, new Vector3(0, 0.4f, 0), new Vector3(1.2f, 0.8f, 0.5f),
            FortifyApi.Mat("ar_counter", new Color(0.22f, 0.13f, 0.06f), 0f, 0.35f));
        // The rack's back face is its origin and its front is +z, so it is turned to the customer.
        var rack = ArsModels.Copy("AR_Rack").transform;
        rack.SetParent(t, false);
        rack.localPosition = new Vector3(0, 1.43f, 0.1f);
        rack.localRotation = Quaternion.Euler(0, 180f, 0);
        // Solid, on the default layer: the look test and the Blow Dart's clearance test both use it.
        _box = _display.AddComponent<BoxCollider>();
        _box.center = new Vector3(0, 1.05f, 0.03f);
        _box.size = new Vector3(1.2f, 2.1f, 0.56f);
        Kit.Log?.Msg($"Arsenal: Stan's display is at ({pos.x:0.0},{pos.y:0.0},{pos.z:0.0}){(found ? "" : ", beside his table (no clear spot)")}.");
    }
}
