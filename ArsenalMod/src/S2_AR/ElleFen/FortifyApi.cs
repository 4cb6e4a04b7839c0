namespace S2_AR.ElleFen;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using S2_AR.WoodKit;
using UnityEngine;

/// <summary>
/// The mod's view of the game: save data, co-op role, keys with controller buttons, shared menus,
/// hints, notifications, and a few materials and drawing helpers.
/// </summary>
internal static class FortifyApi {
    /// <summary>Raised when the game saves, just before this mod's data is written.</summary>
    public static event Action BeforeSave;
    private static Dictionary<string, string> _data;
    private static string _notifyIcon;
    private static readonly Dictionary<string, Material> Mats = new();

    public static bool DataReady => _data != null;
    public static bool InGame => Host.InGame;
    public static bool DevKeys => Host.DevKeys?.Value ?? false;
    /// <summary>The game's interact key.</summary>
    public static KeyCode UseKey => KeyCode.E;

    /// <summary>A co-op client that is not the host.</summary>
    public static bool IsGuest {
        get { var l = Singleton<Lobby>.Instance; return l != null && l.IsInLobby && !l.IsHost; }
    }

    // ---- save data: one JSON file per mod in the save's folder ----

    /// <summary>This save's value for key, or null.</summary>
    public static string GetData(string key) => _data != null && _data.TryGetValue(key, out var v) ? v : null;

    /// <summary>Kept for this save; written to disk when the game saves.</summary>
    public static void SetData(string key, string value) {
        if (_data == null) return;
        if (value == null) _data.Remove(key); else _data[key] = value;
    }

    private static string DataFile() {
        string dir = Singleton<SaveManager>.Instance?.SaveFolder;
        return dir == null ? null : Path.Combine(dir, Host.Id + ".json");
    }

    internal static void ReadData() {
        _data = new Dictionary<string, string>();
        try {
            string f = DataFile();
            if (f != null && File.Exists(f)) _data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)) ?? _data;
        } catch (Exception e) { Kit.Log?.Warning($"{Host.Title}: this save's data couldn't be read ({e.Message})."); }
    }

    internal static void Clear() { _data = null; }

    internal static void OnSave() {
        if (_data == null) return;
        if (BeforeSave != null)
            foreach (Action a in BeforeSave.GetInvocationList())
                try { a(); } catch (Exception e) { Kit.Log?.Warning($"{Host.Title}: {e.Message}"); }
        try {
            string f = DataFile();
            if (f != null) File.WriteAllText(f, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
        } catch (Exception e) { Kit.Log?.Warning($"{Host.Title}: this save's data couldn't be written ({e.Message})."); }
    }

    // ---- keys: the keyboard, or the controller button Keys.PadFor names for the key ----

    public static bool KeyDown(KeyCode k) => InputUtil.RawDown(k) || InputUtil.Pad(PadOf(k), true);
    public static bool KeyHeld(KeyCode k) => InputUtil.RawHeld(k) || InputUtil.Pad(PadOf(k), false);

    private static string PadOf(KeyCode k) {
        try { return Keys.PadFor?.Invoke(k); } catch { return null; }
    }

    // ---- menus: while any mod's menu is open, the cursor is free and the player stands still ----

    // One set for every mod in the game, kept where each mod's copy of the kit finds it.
    private static HashSet<string> Menus {
        get {
            if (AppDomain.CurrentDomain.GetData("ModMenus") is not HashSet<string> m)
                AppDomain.CurrentDomain.SetData("ModMenus", m = new HashSet<string>());
            return m;
        }
    }

    public static void OpenMenu(string name) {
        if (Menus.Add(name) && Menus.Count == 1) Free(true);
    }

    /// <summary>Out of a game (a menu closed while leaving), the cursor stays as the game set it.</summary>
    public static void CloseMenu(string name) {
        if (Menus.Remove(name) && Menus.Count == 0 && InGame) Free(false);
    }

    private static void Free(bool free) {
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
        try { var c = PlayerSingleton<PlayerCamera>.Instance; if (c != null) c.canLook = !free; } catch { }
        try { var m = PlayerSingleton<PlayerMovement>.Instance; if (m != null) m.canMove = !free; } catch { }
    }

    // ---- screen ----

    /// <summary>The interaction hint: a box at the bottom centre (OnGUI).</summary>
    public static void Hint(string text) {
        if (string.IsNullOrEmpty(text)) return;
        float s = Screen.height / 1080f, w = Mathf.Min(Screen.width - 40f, 1000f * s), h = 44f * s;
        var r = new Rect((Screen.width - w) * 0.5f, Screen.height - h - 150f * s, w, h);
        Ui.Fill(r, new Color(0f, 0f, 0f, 0.7f));
        Ui.Text(r, text, Mathf.RoundToInt(19f * s), Color.white, TextAnchor.MiddleCenter, true, false);
    }

    /// <summary>The game's notification, with the icon of the item SetNotifyIcon named.</summary>
    public static void Notify(string title, string text) {
        try {
            Sprite icon = null;
            try { if (_notifyIcon != null) icon = Registry.GetItem<ItemDefinition>(_notifyIcon)?.Icon; } catch { }
            Singleton<NotificationsManager>.Instance?.SendNotification(title, text, icon, 5f, true);
        } catch (Exception e) { Kit.Log?.Warning($"{Host.Title}: {e.Message}"); }
    }

    public static void SetNotifyIcon(string itemId) { _notifyIcon = itemId; }

    public static void UiFill(Rect r, Color c) => Ui.Fill(r, c);
    public static void UiText(Rect r, string s, int size, Color c, TextAnchor a, bool bold) => Ui.Text(r, s, size, c, a, bold);

    // ---- materials and parts ----

    /// <summary>A lit material, made once per name.</summary>
    public static Material Mat(string name, Color color, float metallic, float smoothness) {
        if (Mats.TryGetValue(name, out var m) && m != null) return m;
        m = Make(name, color, "Universal Render Pipeline/Lit", "Standard");
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        return Mats[name] = m;
    }

    /// <summary>An unlit, glowing material, made once per name.</summary>
    public static Material Glow(string name, Color color) {
        if (Mats.TryGetValue(name, out var m) && m != null) return m;
        m = Make(name, color, "Universal Render Pipeline/Unlit", "Unlit/Color");
        if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", color); }
        return Mats[name] = m;
    }

    /// <summary>A new material of the shader (or the fallback), coloured.</summary>
    internal static Material Make(string name, Color color, string shader, string fallback) {
        var m = new Material(Shader.Find(shader) ?? Shader.Find(fallback)) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        m.color = color;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        return m;
    }

    /// <summary>A primitive under parent; its collider is removed unless keepCollider.</summary>
    public static GameObject Part(Transform parent, PrimitiveType type, Vector3 localPos, Vector3 localScale, Material mat,
                                  Vector3? localEuler = null, bool keepCollider = false, string name = null) {
        var go = GameObject.CreatePrimitive(type);
        if (name != null) go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = Quaternion.Euler(localEuler ?? Vector3.zero);
        go.transform.localScale = localScale;
        if (!keepCollider) { var c = go.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c); }
        go.GetComponent<Renderer>().sharedMaterial = mat;
        return go;
    }
}
