using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S2_AR.ElleFen;

namespace ArsenalMod;

/// <summary>
/// The paint finishes: a body colour and a metal colour each. Ids and names go into saved loadouts,
/// so they carry no '|', ',' or line break.
/// </summary>
internal static class Skins
{
    internal sealed class Skin
    {
        public string Id, Name;
        public float Price;
        public Color Body, Metal;
        public float Shine;   // the body's metallic value
    }

    private static Skin S(string id, string name, float price, Color body, Color metal, float shine = 0.15f) =>
        new Skin { Id = id, Name = name, Price = price, Body = body, Metal = metal, Shine = shine };

    /// <summary>All[0] is the factory finish: the model's own materials.</summary>
    public static readonly Skin[] All =
    {
        S("factory",   "Factory",      0,    new Color(0.10f, 0.10f, 0.11f), new Color(0.35f, 0.35f, 0.37f)),
        S("blackout",  "Blackout",     800,  new Color(0.03f, 0.03f, 0.035f), new Color(0.08f, 0.08f, 0.09f)),
        S("desert",    "Desert Tan",   900,  new Color(0.62f, 0.52f, 0.36f), new Color(0.20f, 0.19f, 0.17f)),
        S("olive",     "Olive Drab",   900,  new Color(0.28f, 0.31f, 0.18f), new Color(0.15f, 0.15f, 0.14f)),
        S("arctic",    "Arctic White", 1200, new Color(0.90f, 0.90f, 0.88f), new Color(0.25f, 0.25f, 0.27f)),
        S("cherry",    "Cherry Red",   1500, new Color(0.55f, 0.05f, 0.06f), new Color(0.10f, 0.10f, 0.10f)),
        S("cobalt",    "Cobalt Blue",  1500, new Color(0.10f, 0.22f, 0.55f), new Color(0.12f, 0.12f, 0.14f)),
        S("bubblegum", "Bubblegum",    2000, new Color(0.95f, 0.45f, 0.70f), new Color(0.20f, 0.20f, 0.20f)),
        S("stainless", "Stainless",    3000, new Color(0.72f, 0.72f, 0.74f), new Color(0.55f, 0.55f, 0.58f), 0.9f),
        S("gold",      "Gold",         6000, new Color(0.85f, 0.66f, 0.22f), new Color(0.60f, 0.45f, 0.12f), 0.95f),
    };

    /// <summary>Null for an unknown or null id.</summary>
    public static Skin Get(string id)
    {
        if (id == null) return null;
        foreach (var s in All) if (s.Id == id) return s;
        return null;
    }

    // Null for the factory finish, so the originals stay. FortifyApi.Mat caches by name.
    public static Material BodyMat(Skin s) => s == null || s == All[0] ? null : FortifyApi.Mat("ar_skin_" + s.Id + "_body", s.Body, s.Shine, 0.55f);
    public static Material MetalMat(Skin s) => s == null || s == All[0] ? null : FortifyApi.Mat("ar_skin_" + s.Id + "_metal", s.Metal, 0.85f, 0.6f);

    private static readonly Dictionary<string, Texture2D> Swatches = new();

    /// <summary>A small picture of the finish: the body colour with a metal band along the bottom.</summary>
    public static Texture2D Swatch(Skin s)
    {
        if (s == null) return null;
        if (Swatches.TryGetValue(s.Id, out var t) && t != null) return t;
        const int w = 24, h = 8;
        var px = new Color32[w * h];
        Color32 body = C32(s.Body), metal = C32(s.Metal);
        // Row 0 is the bottom: the lowest three rows are the metal.
        for (int i = 0; i < px.Length; i++) px[i] = i / w < 3 ? metal : body;
        t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.SetPixels32(new Il2CppStructArray<Color32>(px));
        t.Apply(false, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return Swatches[s.Id] = t;
    }

    private static Color32 C32(Color c) => new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), 255);
}
