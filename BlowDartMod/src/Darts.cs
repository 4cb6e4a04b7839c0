/*
 * Simulates tranquilizer darts frame by frame, from launch until each one hits something or times
 * out. Launch adds a dart to a shared list. Each Update call bends the dart's velocity by gravity,
 * then checks that frame's movement against world colliders through Gun.RayFirst and against each
 * NPC in Trips.Npcs, and the nearer hit wins. StickInto fixes the dart in place, and an NPC hit
 * also passes the dose to Trips.Hit. Reset destroys every dart and empties the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;

namespace BlowDartMod
{
    // Real tranquilizer darts: a blown dart flies under gravity and sticks where it lands — in the world,
    // a body, or a person. NPC hits use a segment-vs-capsule test, not a sphere scooped around the man.
    internal static class Darts
    {
        /// <summary>
        /// State for one dart: Pos and Vel are the simulated values and the GameObject only mirrors
        /// them, while the Stuck fields hold the pose StickInto records.
        /// </summary>
        private sealed class Shot
        {
            public GameObject Go;
            public Vector3 Pos, Vel;
            public float Gravity;
            public Dose Kind;
            public ProductItemInstance Dose;
            public string DoseName;
            public float Born;
            public bool Stuck;
            public float StuckAt;
            public Transform StuckTo;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public bool Attached;  // stuck to a transform and follows it, rather than resting at a fixed spot
        }
        /// <summary>
        /// Shared by Launch, Update and Reset; Update walks it backwards so RemoveAt never skips an
        /// entry.
        /// </summary>
        private static readonly List<Shot> All = new();

        public static void Launch(Vector3 from, Vector3 vel, float gravity, Dose kind, ProductItemInstance dose, string doseName)
        {
            var go = BdModels.Dart(kind);
            go.transform.position = from;
            go.transform.rotation = Quaternion.LookRotation(vel);
            All.Add(new Shot { Go = go, Pos = from, Vel = vel, Gravity = gravity, Kind = kind, Dose = dose, DoseName = doseName, Born = Time.time });
        }

        public static void Update()
        {
            float dt = Time.deltaTime;
            // With zero deltaTime, such as a paused frame, nothing runs, so stuck darts do not
            // expire either.
            if (dt <= 0f) return;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var s = All[i];
                if (s.Go == null) { All.RemoveAt(i); continue; }
                // Stuck darts last 14 seconds; one attached to a transform that has been destroyed
                // goes at once.
                if (s.Stuck)
                {
                    // A stuck dart goes after a while, or at once when the thing it is stuck in is gone.
                    if (Time.time - s.StuckAt > 14f || (s.Attached && s.StuckTo == null)) { UnityEngine.Object.Destroy(s.Go); All.RemoveAt(i); }
                    else if (s.StuckTo != null)
                    { s.Go.transform.position = s.StuckTo.TransformPoint(s.LocalPos); s.Go.transform.rotation = s.StuckTo.rotation * s.LocalRot; }
                    continue;
                }
                // A dart still flying after 4 seconds is destroyed without a hit.
                if (Time.time - s.Born > 4f) { UnityEngine.Object.Destroy(s.Go); All.RemoveAt(i); continue; }
                // Velocity is updated before the step, so this frame's move already uses it: with
                // gravity 9.81 and dt 0.02, Vel.y drops by about 0.196.
                s.Vel += Vector3.down * s.Gravity * dt;
                Vector3 step = s.Vel * dt;
                float len = step.magnitude;
                // A near-zero step is skipped, which also avoids dividing by len below.
                if (len < 1e-5f) continue;
                Vector3 dir = step / len;

                float hitDist = float.MaxValue;
                RaycastHit th = default;
                // Colliders belonging to an NPC are ignored here, so NPC hits come only from the
                // capsule test; with no world hit, hitDist stays at MaxValue.
                if (Gun.RayFirst(s.Pos, dir, len, out var h) && h.collider.GetComponentInParent<NPC>() == null) { hitDist = h.distance; th = h; }

                NPC best = null;
                float bestT = float.MaxValue;
                Vector3 hitPoint = Vector3.zero;
                foreach (var n in Trips.Npcs)
                {
                    if (n == null) continue;
                    try
                    {
                        if (!n.gameObject.activeInHierarchy) continue;
                        if (n.Health != null && (n.Health.IsDead || n.Health.IsKnockedOut)) continue;
                        Vector3 c = n.transform.position;
                        // Cheap rejection: with len 0.5, an NPC root more than 3.5 m from the dart
                        // is skipped.
                        if ((c - s.Pos).sqrMagnitude > (len + 3f) * (len + 3f)) continue;
                        float f = Mathf.Max(0.3f, n.transform.localScale.y);
                        // With scale 1 the capsule axis runs from 0.15 m to 1.78 m above the NPC's
                        // root.
                        Vector3 feet = c + Vector3.up * 0.15f * f;
                        Vector3 head = c + Vector3.up * 1.78f * f;
                        Closest(s.Pos, s.Pos + step, feet, head, out float t, out Vector3 cp, out Vector3 cq);
                        // Radius 0.3 m at scale 1; scales below 0.6 keep the 0.6 floor, so f 0.4
                        // gives 0.18 m.
                        float r = 0.30f * Mathf.Max(0.6f, f);
                        // t·len turns the segment parameter into a distance comparable with the
                        // ray's hitDist, and the nearest NPC wins; cp lies on the dart's path, not
                        // on the body surface.
                        if ((cp - cq).sqrMagnitude < r * r && t * len < bestT) { bestT = t * len; best = n; hitPoint = cp; }
                    }
                    catch { }
                }

                // On a tie the NPC wins; the world hit is used only when it is strictly nearer or
                // no NPC was hit.
                if (best != null && bestT <= hitDist)
                {
                    StickInto(s, best.transform, hitPoint, dir);
                    Sfx.At(hitPoint, "thunk", 0.8f, 18f);
                    Trips.Hit(best, s.Kind, s.Dose, s.DoseName, hitPoint, dir);
                    s.Dose = null;  // the dose has been delivered
                }
                else if (hitDist < float.MaxValue)
                {
                    var col = th.collider;
                    // The dart is set 3 cm back along its path so it rests just outside the
                    // surface; a hit without a collider leaves it unattached.
                    StickInto(s, col != null ? col.transform : null, th.point - dir * 0.03f, dir);
                    Sfx.At(th.point, "thunk", 0.6f, 18f);
                    s.Dose = null;  // a miss spends the dose too
                }
                else { s.Pos += step; s.Go.transform.position = s.Pos; s.Go.transform.rotation = Quaternion.LookRotation(s.Vel); }
            }
        }

        /// <summary>
        /// Stores the dart's pose relative to into, so Update can rebuild the world pose each frame
        /// with TransformPoint and into.rotation * LocalRot; with a null into, Attached stays false
        /// and the dart stays at a fixed spot until its time runs out.
        /// </summary>
        private static void StickInto(Shot s, Transform into, Vector3 at, Vector3 dir)
        {
            s.Stuck = true;
            s.StuckAt = Time.time;
            s.Go.transform.position = at;
            s.Go.transform.rotation = Quaternion.LookRotation(dir);
            if (into != null)
            {
                s.StuckTo = into;
                s.Attached = true;
                s.LocalPos = into.InverseTransformPoint(at);
                s.LocalRot = Quaternion.Inverse(into.rotation) * s.Go.transform.rotation;
            }
        }

        // Closest points between segment p0-p1 and segment q0-q1; s is the parameter along p.
        private static void Closest(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out float s, out Vector3 cp, out Vector3 cq)
        {
            // Segment closest-point solve: a and e are the squared lengths and s, t the clamped
            // parameters; callers here pass a capsule axis of at least 1.63·0.3 m, so e is never
            // zero.
            Vector3 d1 = p1 - p0;
            Vector3 d2 = q1 - q0;
            Vector3 r = p0 - q0;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            float t;
            // A zero-length p segment is a point, so only its projection onto q is needed.
            if (a <= 1e-8f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                float b = Vector3.Dot(d1, d2);
                float denom = a * e - b * b;
                // denom is zero for parallel segments; s then starts at 0. Example: p from
                // (0,1,-1) to (0,1,1) and q from (0,0,0) to (0,2,0) give a=4, e=4, b=0, c=-2, f=2,
                // so s=0.5, t=0.5, and both closest points are (0,1,0).
                s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                t = (b * s + f) / e;
                // When t falls outside q, it is clamped to the end of q and s is solved again for
                // that endpoint.
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
            }
            cp = p0 + d1 * s;
            cq = q0 + d2 * t;
        }

        /// <summary>
        /// Destroys stuck and flying darts alike; any dose not yet delivered goes with its Shot.
        /// </summary>
        public static void Reset()
        {
            foreach (var s in All) if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
            All.Clear();
        }
    }
}
