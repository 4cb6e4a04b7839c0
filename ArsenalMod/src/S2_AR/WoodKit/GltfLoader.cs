/*
 * Turns a binary glTF embedded as a manifest resource into a Unity GameObject tree. LoadEmbedded
 * finds the resource and hands its bytes to Load. Load scans the chunks for the JSON document and
 * the start of the binary data, then builds every material and every mesh primitive up front. It
 * then walks the node tree with Node, which sets the transforms and attaches the prebuilt meshes
 * and materials by their glTF indices. MeshOf and Read decode accessor data straight from the byte
 * array at offsets counted from the binary chunk. Arr, Str, Int and Floats read optional JSON
 * leniently, while Get throws.
 */
namespace S2_AR.WoodKit;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S2_AR.ElleFen;
using UnityEngine;

/// <summary>
/// Reads a binary glTF (.glb) embedded in the mod: its nodes (names and transforms), meshes and
/// materials (names and base colours). glTF is right-handed, so x is mirrored into Unity's space.
/// </summary>
internal static class GltfLoader {
    /// <summary>Builds the embedded file (resource name = file name) under parent and returns its root.</summary>
    public static GameObject LoadEmbedded(string file, Transform parent) {
        var asm = typeof(GltfLoader).Assembly;
        string res = null;
        // Manifest names carry a prefix, so a name equal to file or ending in "." + file matches.
        // The first match in enumeration order wins, so two models with the same file name in
        // different folders resolve to whichever is listed first.
        foreach (string n in asm.GetManifestResourceNames())
            if (n == file || n.EndsWith("." + file, StringComparison.Ordinal)) { res = n; break; }
        if (res == null) throw new FileNotFoundException("No embedded model " + file);
        using var s = asm.GetManifestResourceStream(res);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        // The whole resource is copied into one array because Load and Read index the bytes at
        // absolute offsets.
        return Load(ms.ToArray(), file, parent);
    }

    private static GameObject Load(byte[] b, string file, Transform parent) {
        // Header: magic "glTF", version 2, total length; then chunks of (length, type, data).
        if (b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46546C67) throw new InvalidDataException(file + " is not a .glb");
        // end is the header's declared length, capped by the array's real length. at starts just
        // past the 12-byte header. bin stays -1 when no binary chunk is found, and otherwise holds
        // the offset of that chunk's data.
        int end = Math.Min(b.Length, BitConverter.ToInt32(b, 8)), at = 12, bin = -1;
        JsonElement gl = default;
        JsonDocument doc = null;
        while (at + 8 <= end) {
            int len = BitConverter.ToInt32(b, at);
            uint type = BitConverter.ToUInt32(b, at + 4);
            if (type == 0x4E4F534A) { doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(b, at + 8, len)); gl = doc.RootElement; }
            else if (type == 0x004E4942) bin = at + 8;
            // Each chunk has an 8-byte header (length, then type) before its data. For example, a
            // 1000-byte JSON chunk at 12 puts the next chunk header at 1020.
            at += 8 + len;
        }
        if (doc == null) throw new InvalidDataException(file + " has no JSON chunk");
        // Disposing doc invalidates gl and every JsonElement taken from it, so all JSON reading
        // must finish inside this block and no element may be kept afterwards.
        using (doc) {
            var mats = new List<Material>();
            // Materials and meshes are built before any node, so Node can look them up by the
            // indices the JSON uses. List positions match glTF order.
            foreach (var m in Arr(gl, "materials")) mats.Add(Mat(m));
            var meshes = new List<List<(Mesh, int)>>();
            foreach (var m in Arr(gl, "meshes")) {
                var prims = new List<(Mesh, int)>();
                // Each primitive becomes its own Mesh named after its glTF mesh, paired with its
                // material index, or -1 when it has none.
                foreach (var p in Arr(m, "primitives")) prims.Add((MeshOf(gl, b, bin, p, Str(m, "name")), Int(p, "material", -1)));
                meshes.Add(prims);
            }
            var nodes = new List<JsonElement>(Arr(gl, "nodes"));
            var root = new GameObject(Path.GetFileNameWithoutExtension(file));
            root.transform.SetParent(parent, false);
            var scenes = new List<JsonElement>(Arr(gl, "scenes"));
            if (scenes.Count > 0) {
                // With scenes, only the roots of the scene chosen by "scene" (default 0) are built
                // here, and their descendants come through Node's recursion. Without scenes, every
                // index in nodes is built directly under root.
                foreach (var i in Arr(scenes[Int(gl, "scene", 0)], "nodes")) Node(nodes, i.GetInt32(), root.transform, meshes, mats);
            } else for (int i = 0; i < nodes.Count; i++) Node(nodes, i, root.transform, meshes, mats);
            return root;
        }
    }

    /// <summary>
    /// Builds node i under parent, converts its transform into Unity's mirrored space, attaches its
    /// mesh, then recurses into its children.
    /// </summary>
    private static void Node(List<JsonElement> nodes, int i, Transform parent, List<List<(Mesh, int)>> meshes, List<Material> mats) {
        var n = nodes[i];
        // An unnamed node is called "Node" plus its index, for example Node7.
        var go = new GameObject(Str(n, "name") ?? "Node" + i);
        var t = go.transform;
        t.SetParent(parent, false);
        float[] v = Floats(n, "translation");
        // Mirroring x on a position: glTF (1, 2, 3) becomes (-1, 2, 3). An array of the wrong
        // length leaves Unity's default.
        if (v?.Length == 3) t.localPosition = new Vector3(-v[0], v[1], v[2]);
        v = Floats(n, "rotation");
        // Under an x mirror, a rotation keeps x and w and negates y and z. For example, glTF (0,
        // 0.707, 0, 0.707), a 90 degree turn about y, becomes a -90 degree turn. Scale needs no
        // change.
        if (v?.Length == 4) t.localRotation = new Quaternion(v[0], -v[1], -v[2], v[3]);
        v = Floats(n, "scale");
        if (v?.Length == 3) t.localScale = new Vector3(v[0], v[1], v[2]);
        int mi = Int(n, "mesh", -1);
        // A missing or out-of-range mesh index leaves the node without a renderer.
        if (mi >= 0 && mi < meshes.Count) {
            var prims = meshes[mi];
            for (int k = 0; k < prims.Count; k++) {
                // One primitive sits on the node itself; more get a child each.
                var host = prims.Count == 1 ? go : new GameObject(go.name + "_" + k);
                if (host != go) host.transform.SetParent(t, false);
                // Nodes that use the same glTF mesh share the same Mesh objects, because each was
                // built once in Load.
                host.AddComponent<MeshFilter>().sharedMesh = prims[k].Item1;
                int m = prims[k].Item2;
                // A material index of -1 or one past the list falls back to the single cached
                // white Default material.
                host.AddComponent<MeshRenderer>().sharedMaterial = m >= 0 && m < mats.Count ? mats[m] : Default();
            }
        }
        foreach (var c in Arr(n, "children")) Node(nodes, c.GetInt32(), t, meshes, mats);
    }

    private static Mesh MeshOf(JsonElement gl, byte[] b, int bin, JsonElement prim, string name) {
        var mesh = new Mesh { name = name ?? "Mesh" };
        // A primitive without a POSITION attribute gives an empty Mesh that keeps its name.
        if (!prim.TryGetProperty("attributes", out var attrs) || !attrs.TryGetProperty("POSITION", out var pos)) return mesh;
        float[] p = Read(gl, b, bin, pos.GetInt32(), out int comps);
        // For example, a VEC3 accessor with count 8 gives 24 floats, which makes 8 vertices.
        var verts = new Vector3[p.Length / comps];
        for (int i = 0; i < verts.Length; i++) verts[i] = new Vector3(-p[i * comps], p[i * comps + 1], p[i * comps + 2]);
        // In this interop setup, Mesh takes Il2CppStructArray values, so the managed arrays are
        // wrapped before assignment.
        mesh.vertices = new Il2CppStructArray<Vector3>(verts);
        int[] idx;
        if (prim.TryGetProperty("indices", out var ia)) {
            // Read returns indices as floats, and they are cast back to int one by one.
            float[] f = Read(gl, b, bin, ia.GetInt32(), out _);
            idx = new int[f.Length];
            for (int i = 0; i < f.Length; i++) idx[i] = (int)f[i];
        } else {
            // A primitive without indices takes consecutive vertices as triangles and drops any
            // leftover. For example, 8 vertices give indices 0 to 5, which is two triangles.
            idx = new int[verts.Length - verts.Length % 3];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
        }
        // Mirroring x turns the faces inside out, so each triangle's winding is reversed.
        for (int i = 0; i + 2 < idx.Length; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
        // The vertices are already assigned at this point, which Unity needs because it checks
        // these indices against the vertex count. Example of the swap above: (0, 1, 2) became (0,
        // 2, 1).
        mesh.triangles = new Il2CppStructArray<int>(idx);
        mesh.RecalculateBounds();
        // Normals are computed from the mirrored, rewound triangles, since no glTF normals are
        // read.
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>An accessor's values as floats (components per element in comps).</summary>
    private static float[] Read(JsonElement gl, byte[] b, int bin, int accessor, out int comps) {
        var a = Get(gl, "accessors", accessor);
        // A missing count gives an empty result. A missing componentType defaults to 5126, which
        // the switches below read as a 4-byte float.
        int count = Int(a, "count", 0), ct = Int(a, "componentType", 5126);
        // Any other type string, such as a matrix type, is read as one component per element.
        comps = Str(a, "type") switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
        var bv = Get(gl, "bufferViews", Int(a, "bufferView", 0));
        // Bytes per component: 5120 and 5121 take one, 5122 and 5123 take two, and everything else
        // takes four.
        int size = ct switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };
        int stride = Int(bv, "byteStride", 0);
        // Stride 0 means tightly packed elements. For example, a 4-byte VEC3 gets a stride of 12.
        if (stride == 0) stride = size * comps;
        // Offsets are counted from bin, the start of the binary chunk's data. The bufferView's own
        // offset is added to the accessor's.
        int start = bin + Int(bv, "byteOffset", 0) + Int(a, "byteOffset", 0);
        var r = new float[count * comps];
        for (int e = 0; e < count; e++)
            for (int c = 0; c < comps; c++) {
                // For example, with stride 12 and size 4, element 2's component 1 is at start + 24
                // + 4 = start + 28.
                int o = start + e * stride + c * size;
                // Integer components are converted to float as they are, with no normalisation to
                // 0..1.
                r[e * comps + c] = ct switch {
                    5120 => (sbyte)b[o], 5121 => b[o], 5122 => BitConverter.ToInt16(b, o), 5123 => BitConverter.ToUInt16(b, o),
                    5125 => BitConverter.ToUInt32(b, o), _ => BitConverter.ToSingle(b, o) };
            }
        return r;
    }

    private static Material Mat(JsonElement m) {
        // A missing pbrMetallicRoughness or baseColorFactor, or one without exactly four values,
        // gives white.
        float[] c = m.TryGetProperty("pbrMetallicRoughness", out var pbr) ? Floats(pbr, "baseColorFactor") : null;
        // The linear factor as it is; the mod converts it once.
        return Lit(Str(m, "name") ?? "Material", c?.Length == 4 ? new Color(c[0], c[1], c[2], c[3]) : Color.white);
    }

    /// <summary>
    /// Created on first use and then reused by every primitive that lacks a valid material.
    /// </summary>
    private static Material _default;

    private static Material Default() {
        if (_default == null) _default = Lit("Default", Color.white);
        return _default;
    }

    /// <summary>
    /// Every material made here goes through FortifyApi.Make with a name, a colour and both shader
    /// names.
    /// </summary>
    private static Material Lit(string name, Color color) => FortifyApi.Make(name, color, "Universal Render Pipeline/Lit", "Standard");

    private static IEnumerable<JsonElement> Arr(JsonElement e, string name) {
        // Yields nothing when e is not an object, or when the property is missing or not an array,
        // so callers can loop over optional parts without checks.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var x in a.EnumerateArray()) yield return x;
    }

    /// <summary>
    /// Unlike the other helpers, Get throws when the property is missing or i is out of range.
    /// </summary>
    private static JsonElement Get(JsonElement e, string name, int i) => e.GetProperty(name)[i];
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A number that is not a 32-bit integer, such as 1.5, makes GetInt32 throw rather than give
    /// the fallback.
    /// </summary>
    private static int Int(JsonElement e, string name, int fallback) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;

    private static float[] Floats(JsonElement e, string name) {
        // Returns null for a missing or non-array property, so callers test the length before
        // using it.
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return null;
        var r = new float[v.GetArrayLength()];
        int i = 0;
        // An element that is not a number makes GetSingle throw.
        foreach (var x in v.EnumerateArray()) r[i++] = x.GetSingle();
        return r;
    }
}
