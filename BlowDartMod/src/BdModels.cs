using UnityEngine;
using S2_AR.ElleFen;
using S2_AR.WoodKit;

namespace BlowDartMod
{
    // The untextured gun and the vendor's crate, built from primitives.
    internal static class BdModels
    {
        private static Material Bamboo => FortifyApi.Mat("bd_bamboo", new Color(0.64f, 0.52f, 0.29f), 0f, 0.45f);
        private static Material BambooDark => FortifyApi.Mat("bd_bamboo_dark", new Color(0.38f, 0.28f, 0.14f), 0f, 0.35f);
        private static Material Leather => FortifyApi.Mat("bd_leather", new Color(0.22f, 0.13f, 0.08f), 0f, 0.2f);
        private static Material Brass => FortifyApi.Mat("bd_brass", new Color(0.78f, 0.6f, 0.25f), 0.8f, 0.6f);
        private static Material Steel => FortifyApi.Mat("bd_steel", new Color(0.75f, 0.76f, 0.78f), 0.9f, 0.7f);
        private static Material Black => FortifyApi.Mat("bd_black", new Color(0.07f, 0.07f, 0.08f), 0.5f, 0.45f);
        private static Material Wood => FortifyApi.Mat("bd_crate_wood", new Color(0.50f, 0.36f, 0.20f), 0f, 0.25f);
        private static Material WoodDark => FortifyApi.Mat("bd_crate_wood_dark", new Color(0.30f, 0.20f, 0.11f), 0f, 0.25f);
        private static Material Straw => FortifyApi.Mat("bd_straw", new Color(0.86f, 0.76f, 0.45f), 0f, 0.15f);

        /// <summary>
        /// Every mesh is built through FortifyApi.Part. The euler argument rotates the primitive
        /// and the name labels it.
        /// </summary>
        private static GameObject P(Transform parent, PrimitiveType t, Vector3 pos,
            Vector3 scale, Material m, Vector3? euler = null, string name = null)
            => FortifyApi.Part(parent, t, pos, scale, m, euler, false, name);

        // ---- the gun ------------------------------------------------------
        // Cylinders stand straight up, so they are rolled onto z to run
        // ahead. The attachments are children, off by default: the toggle
        // only has to turn them on.

        // Every attachment node's name: ShowParts turns on exactly the ones
        // the loadout asks for and turns off the rest.
        public const string AttScope = "Att_Scope";
        public const string AttRedDot = "Att_RedDot";
        public const string AttLaser = "Att_Laser";
        public const string AttSuppressor = "Att_Suppressor";
        public const string AttGrip = "Att_Grip";
        public const string AttExtMag = "Att_ExtMag";

        /// <summary>
        /// The gun points along +z from its origin. A Unity cylinder is 2 units tall, so the tube's
        /// 0.46 scale gives 0.92, spanning z 0.02 to 0.94 around its centre at 0.48.
        /// </summary>
        public static GameObject Blowgun()
        {
            var root = new GameObject("bd_Blowgun");
            Transform t = root.transform;
            // Rolls a cylinder's long y axis onto z.
            var ahead = new Vector3(90f, 0, 0);

            // The tube: shaft, muzzle cap, mouthpiece, bindings.
            P(t, PrimitiveType.Cylinder, new Vector3(0, 0, 0.48f), new Vector3(0.026f, 0.46f, 0.026f), Bamboo, ahead, "Tube");
            // Four dark bands around the shaft.
            foreach (var z in new[] { 0.17f, 0.40f, 0.63f, 0.84f })
                P(t, PrimitiveType.Cylinder, new Vector3(0, 0, z), new Vector3(0.031f, 0.006f, 0.031f), BambooDark, ahead);
            P(t, PrimitiveType.Cylinder, new Vector3(0, 0, 0.02f), new Vector3(0.036f, 0.028f, 0.036f), Leather, ahead, "Mouthpiece");
            P(t, PrimitiveType.Cylinder, new Vector3(0, 0, 0.27f), new Vector3(0.032f, 0.07f, 0.032f), Leather, ahead, "Wrap");
            P(t, PrimitiveType.Cylinder, new Vector3(0, 0, 0.935f), new Vector3(0.033f, 0.012f, 0.033f), Brass, ahead, "Muzzle");

            // The long scope sits over the tube: body, objective bell, lens.
            Transform scope = new GameObject(AttScope).transform;
            scope.SetParent(t, false);
            P(scope, PrimitiveType.Cylinder, new Vector3(0, 0.05f, 0.42f), new Vector3(0.032f, 0.12f, 0.032f), Black, ahead);
            P(scope, PrimitiveType.Cylinder, new Vector3(0, 0.05f, 0.555f), new Vector3(0.040f, 0.022f, 0.040f), Black, ahead);
            P(scope, PrimitiveType.Cylinder, new Vector3(0, 0.05f, 0.578f), new Vector3(0.034f, 0.002f, 0.034f), FortifyApi.Glow("bd_lens", new Color(0.2f, 0.35f, 0.6f)), ahead);
            // Mount rings straddle the barrel.
            P(scope, PrimitiveType.Capsule, new Vector3(0, 0.027f, 0.36f), new Vector3(0.012f, 0.03f, 0.014f), Black);
            P(scope, PrimitiveType.Capsule, new Vector3(0, 0.027f, 0.48f), new Vector3(0.012f, 0.03f, 0.014f), Black);

            // The red dot is the short one: a low housing and a dot of light.
            Transform reddot = new GameObject(AttRedDot).transform;
            reddot.SetParent(t, false);
            P(reddot, PrimitiveType.Capsule, new Vector3(0, 0.034f, 0.33f), new Vector3(0.026f, 0.030f, 0.042f), Black);
            P(reddot, PrimitiveType.Capsule, new Vector3(0, 0.04f, 0.352f), new Vector3(0.020f, 0.018f, 0.002f), FortifyApi.Glow("bd_reddot", new Color(1f, 0.10f, 0.08f)));

            // Laser sight: a housing under the barrel, a red spot on the
            // other end.
            Transform laser = new GameObject(AttLaser).transform;
            laser.SetParent(t, false);
            P(laser, PrimitiveType.Capsule, new Vector3(0, -0.028f, 0.66f), new Vector3(0.018f, 0.020f, 0.060f), Black);
            P(laser, PrimitiveType.Cylinder, new Vector3(0, -0.028f, 0.692f), new Vector3(0.008f, 0.002f, 0.008f), FortifyApi.Glow("bd_laser", new Color(1f, 0.05f, 0.05f)), ahead, "LaserTip");

            // The suppressor swallows the end of the tube and runs a little
            // past it.
            Transform supp = new GameObject(AttSuppressor).transform;
            supp.SetParent(t, false);
            // 0.17 long around 1.02, so it spans about 0.935 to 1.105. That covers the brass
            // muzzle and runs past the tube's end at 0.94.
            P(supp, PrimitiveType.Cylinder, new Vector3(0, 0, 1.02f), new Vector3(0.046f, 0.085f, 0.046f), Black, ahead);

            // Foregrip under the tube, where the hand goes.
            Transform grip = new GameObject(AttGrip).transform;
            grip.SetParent(t, false);
            // Not rolled, so it stands upright and hangs below the tube.
            P(grip, PrimitiveType.Cylinder, new Vector3(0, -0.06f, 0.56f), new Vector3(0.026f, 0.045f, 0.026f), Black);

            // The extended mag: a leather wrap beside the tube and three
            // little colour caps standing proud of it.
            Transform mag = new GameObject(AttExtMag).transform;
            mag.SetParent(t, false);
            P(mag, PrimitiveType.Cylinder, new Vector3(0.032f, -0.012f, 0.36f), new Vector3(0.024f, 0.100f, 0.024f), Leather, ahead);
            // Each cap steps 0.007 outward and 0.006 down from the last.
            for (int i = 0; i < 3; i++)
                P(mag, PrimitiveType.Sphere, new Vector3(0.026f + i * 0.007f, -0.004f - i * 0.006f, 0.25f),
                    new Vector3(0.012f, 0.012f, 0.022f), FortifyApi.Glow("bd_fluff_q" + i, Fx.Hue(i * 0.30f, 0.85f, 1f)));

            // Looked up by name, so each child's name must match these constants. A missing one
            // would make Find return null and throw here.
            foreach (var n in new[] { AttScope, AttRedDot, AttLaser, AttSuppressor, AttGrip, AttExtMag })
                t.Find(n).gameObject.SetActive(false);
            return root;
        }

        // One dart: a steel shaft with a flight fluff on the tail in its
        // dose's colour. DartPack and the crate use it too.
        public static GameObject Dart(Dose d)
        {
            var root = new GameObject("bd_Dart");
            Transform t = root.transform;
            var ahead = new Vector3(90f, 0, 0);
            P(t, PrimitiveType.Cylinder, new Vector3(0, 0, 0.035f), new Vector3(0.0035f, 0.05f, 0.0035f), Steel, ahead);
            P(t, PrimitiveType.Sphere, new Vector3(0, 0, -0.020f), new Vector3(0.02f, 0.02f, 0.034f), FortifyApi.Glow("bd_fluff_" + d, Compat.Tint(d)));
            return root;
        }

        // A vial for dressing the crate: a clear tube with the dose's colour
        // inside, a cap on the top, a label on the side. DXM gets a wider
        // bottle with a red cap.
        public static GameObject Vial(Dose d)
        {
            var root = new GameObject("bd_Vial_" + d);
            Transform t = root.transform;
            Color tint = Compat.Tint(d);
            bool dxm = d == Dose.Dxm;
            // The glass is centred at h, so its bottom sits at 0 and its top at 2h. A plain vial's
            // 0.10 top takes a cap spanning 0.10 to 0.124.
            float r = dxm ? 0.07f : 0.045f, h = dxm ? 0.07f : 0.050f;
            P(t, PrimitiveType.Cylinder, new Vector3(0, h, 0), new Vector3(r, h, r), FortifyApi.Mat("bd_vialglass", new Color(0.85f, 0.9f, 0.95f), 0.1f, 0.9f));
            // Narrower and lower than the glass, spanning 0.05h to 1.55h, so the colour reads as
            // inside it.
            P(t, PrimitiveType.Cylinder, new Vector3(0, h * 0.8f, 0), new Vector3(r * 0.85f, h * 0.75f, r * 0.85f), FortifyApi.Glow("bd_vialfill_" + d, tint * 0.7f));
            P(t, PrimitiveType.Cylinder, new Vector3(0, h * 2 + 0.012f, 0), new Vector3(r * 0.7f, 0.012f, r * 0.7f), dxm ? FortifyApi.Mat("bd_cap_red", new Color(0.8f, 0.15f, 0.1f), 0f, 0.3f) : Black);
            P(t, PrimitiveType.Capsule, new Vector3(0, h, -r * 0.5f), new Vector3(r * 0.8f, h * 0.9f, 0.002f), FortifyApi.Mat("bd_label_" + d, Color.Lerp(tint, Color.white, 0.6f), 0f, 0.3f));
            return root;
        }

        // The pack: a straw bundle on a dark band, holding five plain darts.
        public static GameObject DartPack()
        {
            var root = new GameObject("bd_DartPack");
            Transform t = root.transform;
            P(t, PrimitiveType.Capsule, new Vector3(0, 0.04f, 0), new Vector3(0.16f, 0.08f, 0.05f), Straw);
            P(t, PrimitiveType.Capsule, new Vector3(0, 0.04f, 0), new Vector3(0.165f, 0.02f, 0.055f), WoodDark);
            for (int i = 0; i < 5; i++)
            {
                // Turning -90 about x points a dart's +z tip straight up. The five darts spread
                // from x -0.06 to 0.06.
                var dart = Dart(Dose.None).transform;
                dart.SetParent(t, false);
                dart.localPosition = new Vector3(-0.06f + i * 0.03f, 0.10f, 0);
                dart.localRotation = Quaternion.Euler(-90f, 0, 0);
                dart.localScale = Vector3.one * 1.4f;
            }
            return root;
        }

        // The crate with its wares on display: a glowing sign on the front,
        // the gun laid across the lid, a pack of darts, a row of vials and a
        // row of darts in their doses' colours.
        public static GameObject Crate()
        {
            var root = new GameObject("bd_Crate");
            Transform c = root.transform;

            P(c, PrimitiveType.Capsule, new Vector3(0, 0.30f, 0), new Vector3(0.9f, 0.6f, 0.5f), Wood);
            P(c, PrimitiveType.Capsule, new Vector3(0, 0.605f, 0), new Vector3(0.92f, 0.03f, 0.52f), WoodDark);
            // Side boards at x -0.43 and 0.43.
            for (int s = -1; s <= 1; s += 2)
                P(c, PrimitiveType.Capsule, new Vector3(0.43f * s, 0.30f, 0), new Vector3(0.05f, 0.6f, 0.52f), WoodDark);
            P(c, PrimitiveType.Capsule, new Vector3(0, 0.30f, -0.255f), new Vector3(0.6f, 0.14f, 0.01f),
                FortifyApi.Glow("bd_sign", new Color(0.95f, 0.3f, 0.9f)));

            // The gun, laid flat its full length across the crate.
            var gun = Blowgun().transform;
            gun.SetParent(c, false);
            gun.localPosition = new Vector3(-0.42f, 0.66f, 0.08f);
            // Turned so the gun's +z runs along the crate's +x. From -0.42 its muzzle ends near x
            // 0.52, just past the lid's 0.46 half-width.
            gun.localRotation = Quaternion.Euler(0, 90f, 0);

            // A pack of darts beside it.
            var pack = DartPack().transform;
            pack.SetParent(c, false);
            pack.localPosition = new Vector3(0.25f, 0.62f, -0.10f);
            pack.localScale = Vector3.one * 1.6f;

            // A row of vials, then a row of darts.
            var row1 = new[] { Dose.Ketamine, Dose.Dxm, Dose.Salvia, Dose.Carfentanil };
            for (int i = 0; i < row1.Length; i++)
            {
                var v = Vial(row1[i]).transform;
                v.SetParent(c, false);
                v.localPosition = new Vector3(0.0f + i * 0.10f, 0.62f, 0.14f);
                v.localScale = Vector3.one * 1.3f;
            }
            var row2 = new[] { Dose.Lsd, Dose.Opioid, Dose.Weed, Dose.Shrooms };
            for (int i = 0; i < row2.Length; i++)
            {
                var dart = Dart(row2[i]).transform;
                dart.SetParent(c, false);
                dart.localPosition = new Vector3(-0.10f + i * 0.07f, 0.64f, -0.15f);
                // The darts fan out from 70° to 106°, 12° apart.
                dart.localRotation = Quaternion.Euler(0, 70f + i * 12f, 0);
                dart.localScale = Vector3.one * 1.8f;
            }
            return root;
        }

        // Show nothing but what the loadout says goes on.
        public static void ShowParts(GameObject gun, Attach.State s)
        {
            // Both optic nodes come from the single Optic field, so at most one sight ever shows.
            if (gun == null) return;
            Set(gun, AttScope, s.Optic == Attach.Scope);
            Set(gun, AttRedDot, s.Optic == Attach.RedDot);
            Set(gun, AttLaser, s.Laser);
            Set(gun, AttSuppressor, s.Suppressor);
            Set(gun, AttGrip, s.Grip);
            Set(gun, AttExtMag, s.ExtMag);
        }

        private static void Set(GameObject gun, string name, bool on)
        {
            var t = gun.transform.Find(name);
            // Only flips a node whose state differs. A node that is not found is skipped rather
            // than throwing.
            if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }
    }
}
