// Stand-in for the S1API modding library (cash, icon rendering, item creation): written from the callers,
// not the library.
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace S1API.Money
{
    /// <summary>The cash on hand in the loaded game (0 outside one).</summary>
    public static class Money
    {
        public static float GetCashBalance() => global::Il2CppScheduleOne.Money.MoneyManager.Instance?.cashBalance ?? 0f;

        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) =>
            global::Il2CppScheduleOne.Money.MoneyManager.Instance?.ChangeCashBalance(amount, visualizeChange, playCashSound);
    }
}

namespace S1API.Rendering
{
    public static class IconFactory
    {
        /// <summary>
        /// A square picture of the model under root seen from the side (looking along +z): each visible mesh's
        /// box is painted in its material's colour, the whole filling `fill` of the frame. Null when nothing shows.
        /// </summary>
        public static Sprite GenerateIconSprite(Transform root, int resolution, bool perspective, bool transparent, float fill)
        {
            var boxes = new List<(float X0, float Y0, float X1, float Y1, Color32 C)>();
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                var mesh = r.enabled && !r.forceRenderingOff ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null) continue;
                var b = mesh.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (var i = 0; i < 8; i++)
                {
                    var p = r.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1)));
                    x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x); y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
                }
                Color32 c = r.sharedMaterial != null ? r.sharedMaterial.color : Color.gray;
                c.a = 255;
                boxes.Add((x0, y0, x1, y1, c));
            }
            if (boxes.Count == 0) return null;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var b in boxes) { minX = Mathf.Min(minX, b.X0); minY = Mathf.Min(minY, b.Y0); maxX = Mathf.Max(maxX, b.X1); maxY = Mathf.Max(maxY, b.Y1); }
            var scale = fill * resolution / Mathf.Max(1e-4f, Mathf.Max(maxX - minX, maxY - minY));
            float cx = (minX + maxX) / 2f, cy = (minY + maxY) / 2f;
            int Px(float v, float c) => Mathf.Clamp(Mathf.RoundToInt((v - c) * scale + resolution / 2f), 0, resolution);
            var px = new Color32[resolution * resolution];
            foreach (var b in boxes)
                for (var y = Px(b.Y0, cy); y < Px(b.Y1, cy); y++)
                    for (var x = Px(b.X0, cx); x < Px(b.X1, cx); x++) px[y * resolution + x] = b.C;
            var tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false) { name = root.name + "_Icon" };
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return Sprite.Create(tex, new Rect(0, 0, resolution, resolution), new Vector2(0.5f, 0.5f));
        }
    }
}

namespace S1API.Items.Storable
{
    /// <summary>S1API's maker of storable items; its assembly also keeps runtime definitions.</summary>
    public static class ItemCreator { }
}

namespace S1API.Internal.Items
{
    /// <summary>Keeps runtime-made definitions referenced across registry refreshes.</summary>
    internal static class RuntimeItemDefinitionRegistry
    {
        private static readonly Dictionary<string, ItemDefinition> Kept = new();
        internal static void Retain(string id, ItemDefinition def) => Kept[id] = def;
    }
}
