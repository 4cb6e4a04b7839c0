/*
 * Loads embedded glTF weapon and attachment models once each, keeps them as templates under
 * Models.Root, and hands out copies. Gun builds one template per weapon id by instancing the
 * weapon model, fitting each attachment hidden on its named anchor (making a muzzle anchor from
 * the mesh shape when the model lacks one), and recording every renderer's original materials
 * keyed by its path below the root. Apply and Paint then dress any instance of that template.
 * Apply toggles attachment and magazine children from the loadout and weapon flags, and Paint
 * swaps skin materials using those recorded originals. LocalBounds measures the active meshes in
 * an object's own space.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S2_AR.WoodKit;

namespace ArsenalMod;

internal static class ArsModels
{
    /// <summary>
    /// Instance ids of materials already converted, so a material shared by several models is
    /// brightened only once; ids are never removed.
    /// </summary>
    private static readonly HashSet<int> Fixed = new();
    private static readonly Dictionary<string, GameObject> Loaded = new();

    public static GameObject Raw(string file)
    {
        // A cached holder that Unity has destroyed compares equal to null, so the file is loaded
        // again and its entry overwritten.
        if (Loaded.TryGetValue(file, out GameObject cached) && cached != null) return cached;
        GameObject holder = new GameObject(file);
        holder.transform.SetParent(Models.Root, false);
        GameObject model = GltfLoader.LoadEmbedded(file + ".glb", holder.transform);
        model.name = "Model";
        // Each material's colour is converted to gamma space once.
        foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null || !Fixed.Add(m.GetInstanceID())) continue;
                Color c = m.color.gamma; m.color = c;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            }
        Loaded[file] = holder;
        return holder;
    }

    public static GameObject Copy(string file)
    {
        // The clone is activated and detached to the scene root; passing false keeps its local
        // position, rotation and scale as world values.
        GameObject g = Object.Instantiate(Raw(file));
        g.SetActive(true);
        g.transform.SetParent(null, false);
        return g;
    }

    /// <summary>
    /// Depth-first, pre-order search: t itself is checked first, then children in order, and the
    /// first match wins.
    /// </summary>
    public static Transform Find(Transform t, string name)
    {
        if (t == null) return null;
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform f = Find(t.GetChild(i), name);
            if (f != null) return f;
        }
        return null;
    }

    private static readonly Dictionary<string, Dictionary<string, Material[]>> Factory = new();
    private static readonly Dictionary<string, GameObject> BuiltGuns = new();

    /// <summary>The weapon with all its attachments fitted (hidden), built once per weapon.</summary>
    public static GameObject Gun(GunSpec g)
    {
        if (BuiltGuns.TryGetValue(g.Id, out GameObject cached) && cached != null) return cached;
        GameObject root = new GameObject("ar_Gun_" + g.Id);
        root.transform.SetParent(Models.Root, false);
        GameObject model = Object.Instantiate(Raw(g.Model), root.transform, false);
        model.name = "Gun";
        model.SetActive(true);
        // Both optics share one anchor; Apply shows at most one because the loadout's Optic can
        // equal only one of the two strings.
        Fit(model.transform, "A_Optic", "AT_RedDot", "Att_RedDot");
        Fit(model.transform, "A_Optic", "AT_Scope", "Att_Scope");
        // Runs before the suppressor fit so a model without a muzzle anchor can still take one.
        EnsureMuzzle(model.transform);
        Fit(model.transform, "A_Muzzle", "AT_Suppressor", "Att_Suppressor");
        Fit(model.transform, "A_Under", "AT_Grip", "Att_Grip");
        Fit(model.transform, "A_Laser", "AT_Laser", "Att_Laser");

        var mats = new Dictionary<string, Material[]>();
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            Il2CppReferenceArray<Material> s = r.sharedMaterials;
            Material[] a = new Material[s.Length];
            for (int i = 0; i < s.Length; i++) a[i] = s[i];
            // Keys run from the renderer up to, but not including, root, and the model child is
            // named "Gun", so they look like "Gun/Body/Slide".
            mats[Key(r.transform, root.transform)] = a;
        }
        Factory[g.Id] = mats;
        BuiltGuns[g.Id] = root;
        return root;
    }

    /// <summary>No muzzle anchor in the model: put one at the centre of the foremost vertices, magazines left out.</summary>
    private static void EnsureMuzzle(Transform gun)
    {
        if (Find(gun, "A_Muzzle") != null) return;
        try
        {
            float back = float.NegativeInfinity;
            var pts = new List<Vector3>();
            foreach (MeshFilter mf in gun.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null || mf.name.StartsWith("Mag")) continue;
                Il2CppStructArray<Vector3> v = mf.sharedMesh.vertices;
                for (int i = 0; i < v.Length; i++)
                {
                    // Vertices are brought into the gun's own space, so z is measured along the
                    // gun; back ends up as the foremost z.
                    Vector3 p = gun.InverseTransformPoint(mf.transform.TransformPoint(v[i]));
                    pts.Add(p);
                    if (p.z > back) back = p.z;
                }
            }
            // With no usable vertices no anchor is made, and the suppressor fit then finds no
            // anchor and skips.
            if (pts.Count == 0) return;
            Vector3 at = Vector3.zero;
            int n = 0;
            // Averages the points within 0.012 of the front; with back 0.500, points at z 0.500
            // and 0.495 count but 0.480 does not. The anchor's z is then pushed to the very front.
            foreach (Vector3 p in pts) if (p.z > back - 0.012f) { at += p; n++; }
            if (n == 0) return;
            at /= n; at.z = back;
            GameObject muzzle = new GameObject("A_Muzzle");
            muzzle.transform.SetParent(gun, false);
            muzzle.transform.localPosition = at;
            muzzle.transform.localRotation = Quaternion.identity;
        }
        catch (System.Exception e) { Kit.Log?.Warning($"Arsenal: muzzle anchor ({e.Message})."); }
    }

    /// <summary>Put an embedded attachment on its anchor, hidden.</summary>
    private static void Fit(Transform gun, string anchor, string file, string name)
    {
        Transform a = Find(gun, anchor);
        if (a == null) return;
        GameObject o = Object.Instantiate(Raw(file), a, false);
        o.name = name;
        o.transform.localPosition = Vector3.zero;
        o.transform.localRotation = Quaternion.identity;
        o.SetActive(false);   // Apply() shows it, given the loadout picks it and the weapon has the anchor
    }

    private static string Key(Transform t, Transform root)
    {
        var parts = new List<string>();
        // If root is not an ancestor of t, the path runs all the way to the scene root.
        for (Transform p = t; p != null && p != root; p = p.parent) parts.Add(p.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static void Show(Transform gun, string name, bool on)
    {
        Transform t = Find(gun, name);
        if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
    }

    /// <summary>Dress a weapon model: show the chosen attachments and paint surfaces.</summary>
    public static void Apply(Transform root, GunSpec g, Loadouts.Loadout l)
    {
        if (root == null || g == null) return;
        // Accepts the "Gun" object itself or any ancestor holding it, and falls back to root when
        // no such child exists.
        Transform gun = root.name == "Gun" ? root : Find(root, "Gun") ?? root;
        // With a null loadout every attachment is hidden and the standard magazine shown.
        Show(gun, "Att_RedDot", l?.Optic == "ar_reddot" && g.RedDot);
        Show(gun, "Att_Scope", l?.Optic == "ar_scope" && g.Scope);
        Show(gun, "Att_Suppressor", l?.Suppressor == true && g.Muzzle);
        Show(gun, "Att_Grip", l?.Grip == true && g.Under);
        Show(gun, "Att_Laser", l?.Laser == true && g.Laser);
        bool ext = l?.ExtMag == true && g.ExtMag;
        Show(gun, "MagStd", !ext);
        Show(gun, "MagExt", ext);
        // A null or unknown skin falls back to the first skin.
        Paint(gun, g, Skins.Get(l?.Skin) ?? Skins.All[0]);
    }

    public static void Paint(Transform gun, GunSpec g, Skins.Skin s)
    {
        // Builds the template if needed, so the original materials for this weapon are recorded
        // before lookup.
        Gun(g);
        if (!Factory.TryGetValue(g.Id, out Dictionary<string, Material[]> mats)) return;
        Material body = Skins.BodyMat(s), metal = Skins.MetalMat(s);
        foreach (Renderer r in gun.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
            // Paint receives the "Gun" object, so its keys omit that segment; the prefix restores
            // it to match the recorded keys.
            if (!mats.TryGetValue("Gun/" + Key(r.transform, gun), out Material[] orig)) continue;
            Il2CppReferenceArray<Material> cur = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < cur.Length && i < orig.Length; i++)
            {
                Material o = orig[i];
                if (o == null) continue;
                string nm = o.name ?? "";
                Material want = o;
                // The choice is made from the original material's name, so changing skins always
                // starts from the originals rather than the skin currently shown.
                if (body != null && nm.Contains("ar_body")) want = body;
                else if (metal != null && nm.Contains("ar_metal")) want = metal;
                if (cur[i] != want) { cur[i] = want; changed = true; }
            }
            // The material array is reassigned only when some slot actually differs.
            if (changed) r.sharedMaterials = cur;
        }
    }

    /// <summary>Bounds of the active meshes in the object's own space.</summary>
    public static Bounds LocalBounds(GameObject go)
    {
        Transform root = go.transform;
        bool any = false; Bounds b = default;
        foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(false))
        {
            MeshFilter f = r.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) continue;
            Bounds m = f.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick the sign per axis. For example, i = 5 gives (+x,
                // −y, +z), so the eight values cover every corner.
                Vector3 c = m.center + Vector3.Scale(m.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                Vector3 q = root.InverseTransformPoint(r.transform.TransformPoint(c));
                if (!any) { b = new Bounds(q, Vector3.zero); any = true; }
                else b.Encapsulate(q);
            }
        }
        // If no active mesh was found, this is the default empty bounds at the origin.
        return b;
    }
}
