using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.Vision;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using S2_AR.WoodKit;

namespace BlowDartMod;

// Darted people get dosed for real. We pipe the dart's ProductItemInstance through the game's own
// ApplyEffectsToNPC — the same call a consumed dose makes — and clear those effects again when they
// come down. On top of that each drug gets a hand-animated performance: lines, voice, a glow,
// particles and a pose.
//
//   LSD         colour-cycling glow, rings about the head, a spinning dance with arms out.
//   Opioid      drowsy and drooping → nods off into a ragdoll ("zzz"), again and again.
//   Weed        giggle fits, smoke, a silly lean.
//   Shrooms     stumbling, shrinking and growing, arms up, then looking around.
//   PCP         bigger, angry, stumbling.
//   Steroid     huge, green, punching whoever is nearest.
//   Ketamine    swaying and sinking into a crouch.
//   DXM         robotic, jumpy turns.
//   Salvia      spinning, flung to the floor.
//   Carfentanil down for the whole trip.
//
// Police get their pursuit, body search and combat switched off and their vision cone zeroed for
// the trip, so a dart really gets them off your back. Their vision comes back when they come down.
internal static class Trips
{
    /// <summary>
    /// One Trip per darted NPC, keyed by native pointer. Update adds nothing here; only Hit adds,
    /// and Update, Hit and Reset remove.
    /// </summary>
    private static readonly Dictionary<nint, Trip> All = new();

    private const string SpeedId = "bd_trip";

    // Voice lines, by the game's line numbers.
    private const EVOLineType VoOw = (EVOLineType)7;
    private const EVOLineType VoRage = (EVOLineType)10;
    private const EVOLineType VoUhOh = (EVOLineType)11;
    private const EVOLineType VoYell = (EVOLineType)12;
    private const EVOLineType VoShout = (EVOLineType)16;
    private const EVOLineType VoDrowsy = (EVOLineType)18;
    private const EVOLineType VoGiggle = (EVOLineType)19;

    // --- config -----------------------------------------------------------
    public static float LengthMult = 1f;       // trip length multiplier
    // The multiplier as trips use it: clamped to 0.2–5, so a setting of 0 still gives a trip its length.
    private static float BoundedLengthMult => Mathf.Clamp(LengthMult, 0.2f, 5f);
    // Whether a dart applies the product's REAL effects (PCP size/rage, weed giggles+hunger, etc.) via
    // the game's ApplyEffectsToNPC. If a game update breaks those hooks this silently does nothing —
    // turn it off and the darts still work in full (blow dart movement/visuals).
    public static bool ProductEffects = true;
    public static int Count => All.Count;

    // The NPCs are re-read at most once a second.
    private static float _nextList;
    private static NPC[] _npcs = Array.Empty<NPC>();

    public static NPC[] Npcs
    {
        get
        {
            // unscaledTime keeps the once-a-second refresh running even when the time scale is
            // changed. A failed search leaves an empty list until the next refresh.
            if (Time.unscaledTime >= _nextList)
            {
                _nextList = Time.unscaledTime + 1f;
                try { _npcs = UnityEngine.Object.FindObjectsOfType<NPC>(); }
                catch { _npcs = Array.Empty<NPC>(); }
            }
            return _npcs;
        }
    }

    // --- small talk -------------------------------------------------------
    private static readonly string[] Ouch =
    {
        "Ow!", "Hey! What was that?", "Did a bug just bite me?", "Ouch! Who did that?", "Was that... a dart?",
    };
    private static readonly string[] Uhoh =
    {
        "Uh oh...", "Whoa. Whoa whoa whoa.", "Something's... happening...", "Why is everything wiggly?",
    };
    private static readonly string[] Done =
    {
        "...what just happened?", "I need to sit down.", "Never again.", "That was... a lot.", "Where am I? Oh. Here.",
    };

    // Each drug has its own lines, one set for civilians and one for cops.
    private static readonly string[] LsdCiv =
    {
        "I can hear colours!", "Whoa... my hands have hands.", "The sidewalk is breathing, man.", "I'm a lava lamp!",
        "Everything is connected... even the Benzies.", "Who turned up the saturation?", "Am I a person or a feeling?",
        "The trees are waving at me!", "I can taste the sky.", "Look! I'm glowing! ...am I glowing?",
    };
    private static readonly string[] LsdCop =
    {
        "Am I... the law?", "Officer Rainbow, reporting for duty!", "I can't arrest a vibe, man.",
        "My badge is melting!", "Freeze! ...no wait. Flow.", "Dispatch, the colours are resisting arrest.",
        "Everyone's innocent. EVERYONE.",
    };
    private static readonly string[] OpiCiv =
    {
        "So... warm...", "Five more minutes...", "I'm just resting my eyes...", "Everything is... fine...",
        "Is it nap time? It's nap time.", "mmm... pillow...", "Zzz... huh? I'm up. I'm up.",
    };
    private static readonly string[] OpiCop =
    {
        "Suspect is... *yawn*... somewhere...", "Taking a... quick... break...", "Dispatch... I'm on my lunch...",
        "I'll arrest you... tomorrow...", "Zzz... freeze... zzz...",
    };
    private static readonly string[] WeedCiv =
    {
        "hehehe", "Dude... DUDE.", "My legs are noodles, hahaha!", "I could eat a whole Slop Shop right now.",
        "What if... the moon is just... a big cookie?", "hahaha why is everything so funny", "Anyone got snacks?",
        "Wait... what was I doing?", "HAHAHA... sorry. hehe.",
    };
    private static readonly string[] WeedCop =
    {
        "Hehe... you're under... arrest? haha no", "I'm gonna need a donut. Or ten.", "Hehehe, my radio sounds like a duck",
        "License and... snacks, please.", "Is it... illegal to be this hungry?",
    };
    private static readonly string[] ShroomCiv =
    {
        "The ground is breathing!", "I'm one with the sidewalk.", "Who put faces on the clouds?", "My shoes are judging me.",
        "I'm growing! No, shrinking! Both!", "Can you see the fractals?", "I'm melting... in a good way.", "The trees know my name.",
    };
    private static readonly string[] ShroomCop =
    {
        "Suspect is... a giant mushroom?", "My handcuffs are singing!", "Backup! The lamp post is staring at me!",
        "I'm not a cop, I'm a fungus.", "Code 420... wait, wrong code.",
    };

    private static readonly string[] PcpCiv =
    {
        "I CAN LIFT A CAR!", "I'M MADE OF STEEL!", "NOTHING CAN HURT ME!", "WHO WANTS SOME?!",
        "I COULD PUNCH THE SUN!", "MY MUSCLES HAVE MUSCLES!", "I'M FASTER THAN A TRUCK!",
    };
    private static readonly string[] PcpCop =
    {
        "I AM THE LAW. ALL OF IT.", "NOBODY MOVE! I'M TOO STRONG!", "I DON'T NEED A CAR, I AM THE CAR!", "I'LL ARREST THE WHOLE TOWN!",
    };
    private static readonly string[] KetCiv =
    {
        "I'm in a hole... a K-hole...", "I can see the code of the universe...", "Am I a couch?",
        "My body is... over there.", "The floor is... so... far... away...", "I've become... furniture.",
        "Is this... the loading screen?",
    };
    private static readonly string[] KetCop =
    {
        "Dispatch... I've left my body...", "Officer... down... the hole...", "Am I a cop... or a carpet?", "I'll write you a ticket... in the next life...",
    };
    private static readonly string[] DxmCiv =
    {
        "BEEP BOOP. I AM ROBOT.", "My legs... are on... a delay...", "Plateau four... achieved.",
        "Syncing... with... the... sidewalk.", "I. AM. FINE.", "Downloading... feelings...", "Does not compute.",
    };
    private static readonly string[] DxmCop =
    {
        "ROBO-COP ONLINE.", "SCANNING FOR CRIME... ERROR.", "PLEASE STATE... YOUR... CRIME.", "UPLOADING... DONUT.",
    };
    private static readonly string[] SalCiv =
    {
        "I'M A ZIPPER!", "THE WALLS ARE PULLING ME IN!", "I've been here for a THOUSAND YEARS!", "Where did the world go?!",
        "I AM THE FLOOR!", "Who folded the sky?!", "I'm a page in a book!",
    };
    private static readonly string[] SalCop =
    {
        "I'M A PARKING TICKET!", "The street is folding! BACKUP!", "I've been on patrol for a thousand years!", "I AM THE SIREN!",
    };
    private static readonly string[] RoidCiv =
    {
        "WHO WANTS A PIECE?!", "I'M GONNA PUNCH A HOUSE!", "LOOK AT THESE GUNS!", "I NEED TO LIFT SOMETHING. ANYTHING.",
        "DO YOU EVEN LIFT, BRO?!", "MY VEINS HAVE VEINS!", "GET OUT OF MY WAY!",
    };
    private static readonly string[] RoidCop =
    {
        "I AM THE SWAT TEAM!", "I'LL CUFF YOU WITH MY BARE HANDS!", "BADGE? I DON'T NEED A BADGE!", "WHO'S RESISTING?! ANYONE?!",
    };

    /// <summary>
    /// Integer Random.Range excludes the upper bound, so every entry can be picked. The array must
    /// not be empty.
    /// </summary>
    private static string Pick(string[] lines) => lines[UnityEngine.Random.Range(0, lines.Length)];

    /// <summary>How long a trip lasts once it has kicked in, scaled by the length setting.</summary>
    private static float Duration(Dose d)
    {
        float secs = d switch
        {
            Dose.Lsd         => 50f,
            Dose.Opioid      => 40f,
            Dose.Weed        => 35f,
            Dose.Shrooms     => 45f,
            Dose.Pcp         => 35f,
            Dose.Ketamine    => 40f,
            Dose.Dxm         => 40f,
            Dose.Salvia      => 25f,
            Dose.Steroid     => 35f,
            Dose.Carfentanil => 45f,
            _                => 30f,
        };
        // The multiplier is clamped to 0.2–5. A setting of 10 still gives LSD only 250 s, and 0
        // gives 10 s.
        return secs * BoundedLengthMult;
    }

    private static void Say(NPC n, string text, float secs = 3.2f)
    {
        try { n.ShowWorldSpaceDialogue(text, secs); }
        catch { }
    }

    private static void Vo(NPC n, EVOLineType line)
    {
        try { n.PlayVO(line, false); }
        catch { }
    }

    /// <summary>The movement speed a trip holds them to.</summary>
    private static float TripSpeed(Dose d) => d switch
    {
        Dose.Lsd     => 0f,
        Dose.Opioid  => 0.08f,
        Dose.Weed    => 0.18f,
        Dose.Shrooms => 0.3f,
        Dose.Pcp     => 1f,
        Dose.Steroid => 1f,
        Dose.Dxm     => 0.4f,
        _            => 0f,
    };

    // --- the hit ----------------------------------------------------------
    public static void Hit(NPC npc, Dose kind, ProductItemInstance dose, string doseName, Vector3 point, Vector3 dir)
    {
        if (npc == null) return;
        try
        {
            if (npc.Health != null && (npc.Health.IsDead || npc.Health.IsKnockedOut)) return;
        }
        catch { }

        // Trips are keyed by the native object pointer, so an NPC has at most one trip however its
        // managed wrapper is obtained.
        IntPtr key = npc.Pointer;

        if (All.TryGetValue(key, out Trip existing))
        {
            // Same drug again? Top up the time. A different drug replaces the old one.
            if (existing.Kind == kind)
            {
                // A repeat dart adds 15 s (scaled) but never sets End more than 150 s (scaled)
                // past now. With a multiplier of 1 and 40 s left, End moves to 55 s from now.
                existing.End = Mathf.Min(existing.End + 15f * BoundedLengthMult, Time.time + 150f * BoundedLengthMult);
                Say(npc, "Oh no... MORE?", 2.2f);
                Vo(npc, VoUhOh);
                return;
            }
            // Finish runs with quiet = true before the entry is removed, so speed, product
            // effects, vision cone, scale, skin and glow are all restored before the new drug
            // takes over.
            Finish(existing, true);   // sober them up first, then start the new one
            All.Remove(key);
        }

        var t = new Trip
        {
            Npc = npc,
            Kind = kind,
            Dose = dose,
            DoseName = doseName,
            Hit = Time.time,
            KickIn = Time.time + (kind == Dose.Carfentanil ? 0.6f : 1.8f),
            Seed = UnityEngine.Random.value * 100f,
        };
        // End counts from kick-in, so the whole trip from the dart is delay plus Duration. LSD at
        // multiplier 1 runs 1.8 + 50 = 51.8 s.
        t.End = t.KickIn + Duration(kind);
        // Remember the officer themselves so a cop stays calmed all trip.
        try { t.Cop = npc.TryCast<PoliceOfficer>(); } catch { }
        All[key] = t;

        Say(npc, Pick(Ouch), 1.7f);
        Vo(npc, VoOw);   // "ow"

        Kit.Log?.Msg($"Blow Dart: darted {(t.Cop != null ? "a cop" : "someone")} with {Compat.Label(kind)} ({doseName}).");
    }

    // --- it kicks in ------------------------------------------------------
    private static void Begin(Trip t)
    {
        t.Started = true;
        NPC npc = t.Npc;
        float now = Time.time;

        try
        {
            t.Home = npc.transform.position;
            // A scale at or below 0.01 is treated as 1, so the size changes later don't multiply
            // from near zero.
            t.BaseScale = npc.transform.localScale.y > 0.01f ? npc.transform.localScale.y : 1f;
        }
        catch { }

        // The game's own hook — the same call a consumed dose makes — so every effect the product
        // defines fires for real.
        if (ProductEffects && t.Dose != null)
        {
            // EffectsOn is set only after the call returns, so Finish clears effects only when
            // they were actually applied.
            try { t.Dose.ApplyEffectsToNPC(npc); t.EffectsOn = true; }
            catch (Exception e) { Kit.Log?.Warning($"Blow Dart: product effects ({e.Message})."); }
        }

        try
        {
            var sc = npc.Movement?.SpeedController;
            if (sc != null)
            {
                // Registered under SpeedId, the same id Finish removes. Slowed records that there
                // is something to remove.
                sc.AddSpeedControl(SpeedId, TripSpeed(t.Kind), 100, default(SpeedControl.EType));
                t.Slowed = true;
            }
        }
        catch (Exception e) { Kit.Log?.Warning($"Blow Dart: slowing them down ({e.Message})."); }

        if (t.Cop != null)
        {
            try
            {
                // Blind them to the player for the trip.
                t.Cone = npc.Awareness?.VisionCone;
                if (t.Cone != null)
                {
                    // The original range is kept in ConeOrig so Finish can put it back; ConeOrig
                    // defaults to 1 if this never runs.
                    t.ConeOrig = t.Cone.RangeMultiplier;
                    t.Cone.RangeMultiplier = 0f;
                    t.Blinded = true;
                }
            }
            catch { }

            CalmCop(t);
        }

        // Pose + look: find the avatar and its major bones.
        try
        {
            t.Anim = npc.Avatar != null ? npc.Avatar.GetComponentInChildren<Animator>() : npc.GetComponentInChildren<Animator>();
            if (t.Anim != null)
            {
                t.Body = t.Anim.transform;
                // With Body null, Pose and Finish never write the NPC root's local position and
                // rotation. Otherwise they would keep pinning the root to where it stood at
                // kick-in.
                if (t.Body == npc.transform) t.Body = null;     // ours isn't posed — a model-less NPC
                else { t.BodyPos0 = t.Body.localPosition; t.BodyRot0 = t.Body.localRotation; }

                // Bones are looked up only on humanoid rigs. On any other rig they stay null and
                // Turn ignores them.
                if (t.Anim.isHuman)
                {
                    t.Head  = t.Anim.GetBoneTransform(HumanBodyBones.Head);
                    t.Neck  = t.Anim.GetBoneTransform(HumanBodyBones.Neck);
                    t.Spine = t.Anim.GetBoneTransform(HumanBodyBones.Spine);
                    t.Chest = t.Anim.GetBoneTransform(HumanBodyBones.Chest);
                    t.LArm  = t.Anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                    t.RArm  = t.Anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                    t.LFore = t.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                    t.RFore = t.Anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                }
            }
        }
        catch { }

        // A coloured light riding them while it kicks in — multi-coloured for LSD.
        try
        {
            var go = new GameObject("BD_TripGlow");
            go.transform.SetParent(npc.transform, false);
            go.transform.localPosition = new Vector3(0f, 2.1f, 0f);
            t.Glow = go.AddComponent<Light>();
            t.Glow.type = LightType.Point;
            t.Glow.range = 3.2f;
            t.Glow.intensity = 1.4f;
            t.Glow.color = Compat.Tint(t.Kind);
        }
        catch { }

        Say(npc, Pick(Uhoh), 2.4f);
        Vo(npc, VoUhOh);     // "uh oh!"

        t.NextLine   = now + 2.6f;
        t.NextMove   = now + 1f;
        t.NextStumble = now + 3f;
        t.NextNod    = now + UnityEngine.Random.Range(4f, 6f);
        t.NextScale  = now + 2f;
        t.NextFit    = now + 1.5f;
    }

    /// <summary>Switch off the cop's pursuit, body search and combat so a dart reads as a rescue, not a manhunt.</summary>
    private static void CalmCop(Trip t)
    {
        PoliceOfficer cop = t.Cop;
        if (cop == null) return;
        // Each behaviour is disabled only if it is active or enabled, and each sits in its own try
        // so one failure doesn't skip the others.
        try { if (cop.PursuitBehaviour != null && (cop.PursuitBehaviour.Active || cop.PursuitBehaviour.Enabled)) cop.PursuitBehaviour.Disable(); } catch { }
        try { if (cop.BodySearchBehaviour != null && (cop.BodySearchBehaviour.Active || cop.BodySearchBehaviour.Enabled)) cop.BodySearchBehaviour.Disable(); } catch { }
        try
        {
            var combat = t.Npc.Behaviour?.CombatBehaviour;
            if (combat != null && (combat.Active || combat.Enabled)) combat.Disable();
        }
        catch { }
    }

    // --- it ends ----------------------------------------------------------
    private static void Finish(Trip t, bool quiet)
    {
        NPC npc = t.Npc;
        if (npc == null) return;

        // Every undo is gated by the flag recording that it was done, and wrapped on its own so
        // one failing restore doesn't stop the rest.
        if (t.Slowed) { try { npc.Movement?.SpeedController?.RemoveSpeedControl(SpeedId); } catch { } }

        if (t.EffectsOn && t.Dose != null) { try { t.Dose.ClearEffectsFromNPC(npc); } catch { } }
        if (t.Blinded && t.Cone != null) { try { t.Cone.RangeMultiplier = t.ConeOrig; } catch { } }

        if (t.Body != null) { try { t.Body.localPosition = t.BodyPos0; t.Body.localRotation = t.BodyRot0; } catch { } }

        if (t.Green)
        {
            try
            {
                AvatarEffects fx = npc.Avatar?.Effects;
                fx?.SkinColorSmoother?.RemoveOverride("bd_roid_green");
                fx?.RemoveAdditionalWeightOverride("bd_roid_bulk", true);
            }
            catch { }
        }

        // Any scale change, whether steroid, PCP or shroom, is taken back to the scale read at
        // kick-in.
        if (t.Scaled) { try { npc.SetScale(t.BaseScale, 0.8f); } catch { } }

        // The glow is a child of the NPC, so it has to be destroyed here rather than left riding
        // them.
        if (t.Glow != null) UnityEngine.Object.Destroy(t.Glow.gameObject);

        // Only a trip that actually kicked in and ends normally gets a closing line. Replacements,
        // deaths and Reset stay silent.
        if (!quiet && t.Started) Say(npc, Pick(Done), 3f);
    }

    // --- tick -------------------------------------------------------------
    public static void Update()
    {
        if (All.Count == 0) return;
        float now = Time.time;
        // Finished keys are collected and removed after the loop, because removing from a
        // Dictionary while enumerating it throws.
        List<IntPtr> dead = null;

        foreach (var kv in All)
        {
            Trip t = kv.Value;
            NPC npc = t.Npc;
            bool gone = npc == null;

            if (!gone)
            {
                try { gone = npc.Health != null && (npc.Health.IsDead || npc.Health.IsKnockedOut); }
                catch { }
            }

            if (gone || now >= t.End)
            {
                // An NPC that died, was knocked out or destroyed finishes quietly: no "what just
                // happened" line.
                Finish(t, gone);
                (dead ??= new List<IntPtr>()).Add(kv.Key);
                continue;
            }

            // Between the hit and kick-in nothing is applied; only the ouch from Hit shows.
            if (now < t.KickIn) continue;

            if (!t.Started) Begin(t);

            try { Tick(t, now); }
            catch (Exception e) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning($"Blow Dart trip: {e.Message}"); }
        }

        if (dead != null) foreach (var k in dead) All.Remove(k);
    }

    private static Vector3 HeadPos(Trip t)
    {
        if (t.Head != null) return t.Head.position + Vector3.up * 0.15f;
        return t.Npc.transform.position + Vector3.up * 1.85f * t.BaseScale;
    }

    private static bool Ragdolled(Trip t)
    {
        try { return t.Npc.Avatar != null && t.Npc.Avatar.Ragdolled; }
        catch { return false; }
    }

    private static void Tick(Trip t, float now)
    {
        NPC npc = t.Npc;
        bool cop = t.Cop != null;

        // Every 0.5 s the cop's behaviours are disabled again and the cone re-zeroed, in case
        // anything re-enabled or reset them mid-trip.
        if (cop && now >= t.NextCopCheck)
        {
            t.NextCopCheck = now + 0.5f;
            CalmCop(t);
            if (t.Cone != null && t.Cone.RangeMultiplier != 0f) t.Cone.RangeMultiplier = 0f;
        }

        if (now >= t.NextLine)
        {
            t.NextLine = now + UnityEngine.Random.Range(4.5f, 7.5f);
            string[] pool = t.Kind switch
            {
                Dose.Lsd        => cop ? LsdCop : LsdCiv,
                Dose.Opioid     => cop ? OpiCop : OpiCiv,
                Dose.Weed       => cop ? WeedCop : WeedCiv,
                Dose.Pcp        => cop ? PcpCop : PcpCiv,
                Dose.Ketamine   => cop ? KetCop : KetCiv,
                Dose.Dxm        => cop ? DxmCop : DxmCiv,
                Dose.Salvia     => cop ? SalCop : SalCiv,
                Dose.Steroid    => cop ? RoidCop : RoidCiv,
                Dose.Carfentanil => cop ? OpiCop : OpiCiv,  // dead by now most of the time
                _               => cop ? ShroomCop : ShroomCiv,
            };
            // While they're nodding off, they only snore.
            if ((t.Kind == Dose.Opioid || t.Kind == Dose.Carfentanil) && t.Nodding)
            {
                Say(npc, UnityEngine.Random.value < 0.5f ? "Zzz..." : "zzz... ZZZ... zzz", 3f);
                Vo(npc, VoDrowsy);
            }
            else if (t.Kind == Dose.Pcp || t.Kind == Dose.Steroid)
            {
                Say(npc, Pick(pool), 3f);
                Vo(npc, UnityEngine.Random.value < 0.5f ? VoRage : VoShout);
            }
            else
            {
                Say(npc, Pick(pool), 3.4f);
                // Now and then the line comes with a voice clip too.
                if (UnityEngine.Random.value < 0.35f)
                    Vo(npc, t.Kind == Dose.Weed ? VoGiggle : VoUhOh);
            }
        }

        // The glow breathes, and the LSD one rides the whole colour wheel.
        if (t.Glow != null)
        {
            Color c = t.Kind switch
            {
                Dose.Lsd      => Fx.Hue(now * 0.35f + t.Seed),
                Dose.Shrooms  => Fx.Hue(now * 0.12f + t.Seed, 0.7f),
                Dose.Salvia   => Fx.Hue(now * 0.8f + t.Seed, 0.6f),
                Dose.Pcp      => Color.Lerp(Compat.Tint(Dose.Pcp), Color.white, 0.5f + 0.5f * Mathf.Sin(now * 9f)),
                Dose.Steroid  => Color.Lerp(Compat.Tint(Dose.Steroid), new Color(1f, 0.3f, 0.1f), 0.5f + 0.5f * Mathf.Sin(now * 6f)),
                _             => Compat.Tint(t.Kind),
            };
            t.Glow.color = c;
            t.Glow.intensity = 1.1f + 0.5f * Mathf.Sin(now * 3f + t.Seed);
        }

        // Particles are spawned on a 0.09 s clock (about 11 a second) rather than per frame, so
        // the amount doesn't depend on frame rate.
        if (now >= t.NextFx)
        {
            t.NextFx = now + 0.09f;
            Effects(t, now);
        }

        switch (t.Kind)
        {
            // The collapsing drugs return here, so none of the per-drug behaviour below runs for
            // them.
            case Dose.Opioid: case Dose.Salvia: case Dose.Carfentanil:
                Collapse(t, now);
                return;

            case Dose.Steroid:
            {
                // Puffed up, green, swinging. Green is a temporary skin-colour override with a key,
                // removed again when the trip ends.
                if (!t.Scaled) { try { npc.SetScale(t.BaseScale * 1.45f, 2f); t.Scaled = true; } catch { } }
                if (!t.Green)
                {
                    // Green is set before the override attempt, so even a failed attempt won't
                    // roar again next tick and Finish still tries the removal. The keys here must
                    // match the ones in Finish.
                    t.Green = true;
                    try
                    {
                        AvatarEffects fx = npc.Avatar?.Effects;
                        fx?.SkinColorSmoother?.AddOverride(new Color(0.28f, 0.62f, 0.18f), 60, "bd_roid_green");
                        fx?.AddAdditionalWeightOverride(1f, 60, "bd_roid_bulk", true);
                    }
                    catch (Exception e) { Kit.Log?.Warning($"Blow Dart: green skin ({e.Message})."); }
                    Say(npc, "RRRAAAAAGH!", 2.5f);
                    Vo(npc, VoRage);
                }
                if (now >= t.NextFit)
                {
                    t.NextFit = now + UnityEngine.Random.Range(2.5f, 4f);
                    Punch(t);
                }
                return;
            }

            case Dose.Pcp:
            {
                // Bigger and angry, stumbling about now and then.
                if (!t.Scaled) { try { npc.SetScale(t.BaseScale * 1.18f, 1.5f); t.Scaled = true; } catch { } }
                if (now >= t.NextStumble)
                {
                    t.NextStumble = now + UnityEngine.Random.Range(5f, 9f);
                    try { npc.Movement?.Stumble(); } catch { }
                }
                return;
            }

            case Dose.Weed:
            {
                // The occasional giggle fit.
                if (now >= t.NextFit)
                {
                    // FitUntil is what Pose reads to switch the weed lean into the doubled-over
                    // laugh.
                    t.FitUntil = now + UnityEngine.Random.Range(1.6f, 2.6f);
                    t.NextFit  = now + UnityEngine.Random.Range(4f, 7f);
                    if (UnityEngine.Random.value < 0.5f) Say(npc, UnityEngine.Random.value < 0.5f ? "HAHAHAHA" : "hehehehe", 1.8f);
                }
                return;
            }

            case Dose.Shrooms:
            {
                if (now >= t.NextStumble)
                {
                    t.NextStumble = now + UnityEngine.Random.Range(4f, 7f);
                    try { npc.Movement?.Stumble(); } catch { }
                }
                // No new size change starts in the last 2 s, leaving the final restore to Finish.
                if (now >= t.NextScale && now < t.End - 2f)
                {
                    t.NextScale = now + UnityEngine.Random.Range(2.5f, 4f);
                    try
                    {
                        // The factor is 0.7–0.85 or 1.15–1.35, never close to 1, so every change
                        // is visible.
                        float k = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0.7f, 0.85f)
                                                                   : UnityEngine.Random.Range(1.15f, 1.35f);
                        npc.SetScale(t.BaseScale * k, 1.2f);
                        t.Scaled = true;
                    }
                    catch { }
                }
                return;
            }

            // For LSD, ketamine and DXM the movement is the whole performance.
            case Dose.Lsd: case Dose.Ketamine: case Dose.Dxm: break;
        }
    }

    /// <summary>Steroids throw a haymaker at the nearest person.</summary>
    private static void Punch(Trip t)
    {
        NPC npc = t.Npc;
        NPC prey = null;
        // Only people within 3.2 m are considered; the comparison uses squared distance (10.24).
        float best = 3.2f * 3.2f;
        Vector3 from = npc.transform.position;
        foreach (NPC o in Npcs)
        {
            // The cached list can hold objects destroyed since the last refresh; Unity's null
            // check catches those.
            if (o == null || o == npc) continue;
            try { if (!o.gameObject.activeInHierarchy) continue; }
            catch { continue; }
            try { if (o.Health != null && (o.Health.IsDead || o.Health.IsKnockedOut)) continue; }
            catch { continue; }
            // Not someone who's already on the floor.
            try { if (o.Avatar != null && o.Avatar.Ragdolled) continue; }
            catch { continue; }
            float d = (o.transform.position - from).sqrMagnitude;
            if (d < best) { best = d; prey = o; }
        }
        if (prey == null) return;

        try { npc.Movement?.FacePoint(prey.transform.position, 0.15f); } catch { }

        Vector3 away = prey.transform.position - from;
        away.y = 0f;
        // The push is horizontal. If the two stand in the same spot, the puncher's forward is used
        // instead of a zero vector.
        away = away.sqrMagnitude > 0.001f ? away.normalized : npc.transform.forward;

        Say(npc, UnityEngine.Random.value < 0.5f ? "HYAAAA!" : "OUTTA MY WAY!", 1.4f);
        Vo(npc, VoRage);

        // Tilting the direction up by 0.35 before normalising throws the target slightly upward as
        // well as away.
        try { prey.Movement.ActivateRagdoll_Server(prey.transform.position + Vector3.up * 1.2f,
                                                   (away + Vector3.up * 0.35f).normalized, 9f); }
        catch { }
        try { prey.Health?.TakeDamage(15f, false); } catch { }

        Vo(prey, VoOw);
        Say(prey, UnityEngine.Random.value < 0.5f ? "OW! What's your problem?!" : "AAAH!", 1.6f);

        Sfx.At(prey.transform.position + Vector3.up, "thunk", 1f, 25f);
        for (int i = 0; i < 6; i++)
            Fx.Spark(prey.transform.position + Vector3.up * 1.2f, UnityEngine.Random.insideUnitSphere * 2f,
                     new Color(1f, 0.85f, 0.3f), 0.08f, 0.4f, 0f);
    }

    // --- nodding off ------------------------------------------------------
    /// <summary>
    /// Opioids nod off into a ragdoll again and again; Salvia flings them down at once, at most twice;
    /// Carfentanil drops them and keeps them down for the whole trip.
    /// </summary>
    private static void Collapse(Trip t, float now)
    {
        bool salvia = t.Kind == Dose.Salvia;
        bool carfentanil = t.Kind == Dose.Carfentanil;     // held down for the whole trip

        if (t.Nodding)
        {
            bool down = Ragdolled(t);

            // Pull them back up once they've been down a while.
            if (!carfentanil && now - t.NodAt > 8f && down)
            {
                try { t.Npc.Movement.DeactivateRagdoll(); }
                catch { }                           // nothing to deactivate, or up already — no-op
            }

            // Carfentanil: back down they go if they get up early.
            if (carfentanil && !down && now < t.End - 3f)
            {
                try { t.Npc.Movement.ActivateRagdoll_Server(HeadPos(t), t.Npc.transform.forward, 1.5f); }
                catch { }
            }
            else if (!down && now - t.NodAt > 2f)
            {
                t.Nodding = false;
                // Opioids nod again 6–9 s later. Salvia gets a second fall 7–10 s later only if
                // its first came within 5 s of kick-in; otherwise NextNod is pushed past End and
                // it never falls again.
                t.NextNod = !salvia ? now + UnityEngine.Random.Range(6f, 9f)
                      : t.NodAt < t.KickIn + 5f ? now + UnityEngine.Random.Range(7f, 10f)
                      : t.End + 99f;    // Salvia goes down twice at most
                Say(t.Npc, salvia ? "WHERE AM I?! WHAT YEAR IS IT?!" : "Huh?! I'm up! I'm up...", 2.2f);
            }
            return;
        }

        // Salvia and carfentanil go down straight away instead of waiting for a nod.
        if ((salvia || carfentanil) && t.NodAt < 0f && now - t.KickIn > (carfentanil ? 0.1f : 0.8f)) t.NextNod = now;

        if (now < t.NextNod) return;
        // No new fall is started in the last 6 s of the trip (3 s for carfentanil), which leaves
        // time to get up before Finish runs.
        if (now >= t.End - (carfentanil ? 3f : 6f)) return;   // don't go down in the last stretch of the trip

        t.Nodding = true;
        t.NodAt = now;
        try
        {
            Vector3 to = salvia
                ? Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * t.Npc.transform.forward
                : t.Npc.transform.forward;
            t.Npc.Movement.ActivateRagdoll_Server(HeadPos(t), to, salvia ? 6f : 2.5f);
        }
        catch
        {
            // If the ragdoll call throws, the nod is undone and retried 10 s later rather than
            // every tick.
            t.Nodding = false;
            t.NextNod = now + 10f;
            return;
        }

        if (salvia)
        {
            Say(t.Npc, Pick(t.Cop != null ? SalCop : SalCiv), 3f);
            Vo(t.Npc, VoYell);
        }
        else
        {
            Say(t.Npc, "Zzz...", 3f);
            Vo(t.Npc, VoDrowsy);
        }
        // Pushes the next regular line back so the fall line gets its full 3 s on screen.
        t.NextLine = now + 3.5f;
    }

    private static void Effects(Trip t, float now)
    {
        Vector3 head = HeadPos(t);

        switch (t.Kind)
        {
            case Dose.Lsd:
            {
                // Two "wonder rings" circling the head, in their own colours.
                for (int i = 0; i < 2; i++)
                {
                    float a = now * 3.2f + i * Mathf.PI;
                    // Two motes half a turn apart circle the head at radius 0.45, 3.2 rad/s,
                    // bobbing ±0.1 vertically.
                    Vector3 p = head + new Vector3(Mathf.Cos(a) * 0.45f, 0.1f * Mathf.Sin(now * 5f + i), Mathf.Sin(a) * 0.45f);
                    Fx.Spark(p, UnityEngine.Random.insideUnitSphere * 0.2f,
                             Fx.Hue(now * 0.5f + i * 0.5f + t.Seed), 0.09f, 1.1f, 0.05f);
                }
                break;
            }

            case Dose.Opioid: case Dose.Carfentanil:
            {
                // Little blue motes floating up while they wind down.
                if (UnityEngine.Random.value < 0.3f)
                    Fx.Spark(head + UnityEngine.Random.insideUnitSphere * 0.2f, Vector3.up * 0.25f,
                             new Color(0.45f, 0.6f, 1f), 0.07f, 2f, 0.05f);
                break;
            }

            case Dose.Weed:
            {
                // Smoke rises from the head, with the odd green drift.
                if (UnityEngine.Random.value < 0.25f)
                    Fx.Wisp(head + UnityEngine.Random.insideUnitSphere * 0.1f, Vector3.up * 0.3f + UnityEngine.Random.insideUnitSphere * 0.1f,
                            new Color(0.75f, 0.8f, 0.72f), 0.35f, 2.4f);
                if (UnityEngine.Random.value < 0.2f)
                    Fx.Spark(head + UnityEngine.Random.insideUnitSphere * 0.35f, Vector3.up * 0.15f,
                             new Color(0.35f, 0.95f, 0.3f), 0.06f, 1.4f, 0.2f);
                break;
            }

            case Dose.Pcp: case Dose.Steroid:
            {
                // Red fire trailing off the body as they surge.
                if (UnityEngine.Random.value < 0.6f)
                    Fx.Spark(t.Npc.transform.position + Vector3.up * UnityEngine.Random.Range(0.8f, 1.8f) * t.BaseScale
                             + UnityEngine.Random.insideUnitSphere * 0.35f, UnityEngine.Random.insideUnitSphere * 0.8f,
                             new Color(1f, 0.25f, 0.1f), 0.07f, 0.6f, 0f);
                break;
            }

            case Dose.Ketamine:
            {
                // A slow-orbiting purple shard.
                float a = now * 1.1f;
                Vector3 p = t.Npc.transform.position + Vector3.up * 0.9f * t.BaseScale
                          + new Vector3(Mathf.Cos(a) * 0.8f, Mathf.Sin(now * 0.7f) * 0.6f, Mathf.Sin(a) * 0.8f);
                Fx.Spark(p, Vector3.zero, Color.Lerp(Compat.Tint(Dose.Ketamine), new Color(0.6f, 0.4f, 1f), 0.5f + 0.5f * Mathf.Sin(now)),
                         0.12f, 1.6f, -0.05f);
                break;
            }

            case Dose.Dxm:
            {
                // Blocky pips snapped to a grid above them.
                if (UnityEngine.Random.value < 0.4f)
                {
                    // Offsets snap to 0.15 steps: −0.3 to 0.3 across x and z, −0.15 to 0.15
                    // vertically.
                    Vector3 p = head + new Vector3(Mathf.Round(UnityEngine.Random.Range(-2f, 2f)) * 0.15f, Mathf.Round(UnityEngine.Random.Range(-1f, 1f)) * 0.15f,
                                                   Mathf.Round(UnityEngine.Random.Range(-2f, 2f)) * 0.15f);
                    Fx.Spark(p, Vector3.zero, Compat.Tint(Dose.Dxm), 0.06f, 0.5f, 0f);
                }
                break;
            }

            case Dose.Salvia:
            {
                // Roiling greens pulled in towards them.
                for (int i = 0; i < 3; i++)
                {
                    Vector3 close = t.Npc.transform.position
                        + Vector3.up * UnityEngine.Random.Range(0.1f, 1.2f)
                        + UnityEngine.Random.insideUnitSphere * 0.9f;
                    // Velocity points at the NPC and scales with distance, so farther motes rush
                    // in faster.
                    Fx.Spark(close, (t.Npc.transform.position - close) * 1.5f,
                             Fx.Hue(UnityEngine.Random.Range(0.15f, 0.35f), 0.8f, 1f), 0.08f, 0.8f, 0f);
                }
                break;
            }

            default:
            {
                // Shroom motes.
                for (int i = 0; i < 2; i++)
                    Fx.Spark(t.Npc.transform.position
                             + Vector3.up * UnityEngine.Random.Range(0.2f, 2f) * t.BaseScale
                             + UnityEngine.Random.insideUnitSphere * 0.6f,
                             UnityEngine.Random.insideUnitSphere * 0.3f,
                             Fx.Hue(UnityEngine.Random.value, 0.7f, 1f), 0.08f, 1.3f, 0.1f);
                break;
            }
        }
    }

    // --- pose -------------------------------------------------------------
    /// <summary>
    /// Applied in LateUpdate, after the animator has posed them for the frame.
    /// </summary>
    public static void LateUpdate()
    {
        if (All.Count == 0) return;
        float now = Time.time;
        Transform cam = Gun.Cam();

        foreach (Trip t in All.Values)
        {
            if (!t.Started || t.Npc == null || t.Anim == null) continue;
            try
            {
                // Past 60m from the camera nobody sees the pose, so skip it.
                if (cam != null && (t.Npc.transform.position - cam.position).sqrMagnitude > 60f * 60f) continue;
                // While ragdolled, physics drives the bones, so no pose is layered on.
                if (Ragdolled(t)) continue;
                Pose(t, now);
            }
            catch { }
        }
    }

    private static void Pose(Trip t, float now)
    {
        float age = now - t.KickIn;
        // The weight ramps from 0 to 1 over the first 1.5 s after kick-in and back to 0 over the
        // last 1.5 s before End. At age 0.75 s it is 0.5; at age 0.3 s it is 0.2.
        float w = Mathf.Clamp01(age / 1.5f) * Mathf.Clamp01((t.End - now) / 1.5f);   // fade in / fade out
        // Smoothstep eases both ends: 0.5 stays 0.5, 0.2 becomes 0.104, and 0 and 1 are unchanged.
        // The pose therefore lands exactly on the rest pose at End.
        w = w * w * (3f - 2f * w);

        float pitch = 0f, yaw = 0f, roll = 0f, sink = 0f;
        Dose k = t.Kind;

        switch (k)
        {
            case Dose.Lsd:
                // A slow spin on the spot.
                yaw = age * 75f;
                roll = Mathf.Sin(age * 2.2f) * 8f;       // leaning into the spin
                // …and now and then they float up and round in a wide spiral, before coming back
                // down as though nothing happened.
                {
                    // p cycles through 0–10 s of age. Only the stretch from 5 to 9 s drives the
                    // float.
                    float p = Mathf.Repeat(age, 10f);                          // every 10s: a ~4s wander
                    if (p > 5f && p < 9f)
                    {
                        // f runs 0 → 1 → 0 across those 4 s, peaking at p = 7, so the lift starts
                        // and ends at zero height.
                        float f = Mathf.Sin((p - 5f) / 4f * Mathf.PI);       // rise then settle (a hump, no jolt)
                        sink = 0.45f * f;                                    // up off the ground
                        // Adds up to 720° of extra turn by p = 9, two whole turns, so dropping the
                        // term outside the window leaves the body where it faces.
                        yaw += (p - 5f) * 180f;                               // wide turn all the way round
                    }
                }
                sink += Mathf.Abs(Mathf.Sin(age * 4f)) * 0.06f;   // the hop
                break;

            case Dose.Opioid: case Dose.Carfentanil:
                // They can't keep their head up — they droop forward and drift side to side.
                pitch = 6f + 4f * Mathf.Sin(age * 0.7f);
                roll  = Mathf.Sin(age * 0.9f) * 7f;
                break;

            case Dose.Weed:
                // A silly lean about nothing.
                roll = Mathf.Sin(age * 1.3f) * 5f;
                break;

            case Dose.Pcp: case Dose.Steroid:
                // Bouncing and shaking with rage.
                sink = Mathf.Abs(Mathf.Sin(age * 7f)) * 0.07f;
                roll = Mathf.Sin(age * 23f) * 2.5f;
                pitch = -4f;
                break;

            case Dose.Ketamine:
                // Swaying and slowly turning while they sink into a crouch.
                pitch = -10f + Mathf.Sin(age * 0.4f) * 5f;
                yaw   = Mathf.Sin(age * 0.25f) * 50f;
                roll  = Mathf.Sin(age * 0.6f) * 9f;
                // The crouch deepens to 0.22 over the first 6 s, plus a ±0.04 bob.
                sink = -0.22f * Mathf.Clamp01(age / 6f) - 0.04f * Mathf.Sin(age * 0.8f);  // crouching
                break;

            case Dose.Dxm:
                // Rigid, jumpy turns between held frames rather than a smooth wander.
                yaw = Mathf.Floor(age * 1.2f) * 0.75f * 60f;
                // Repeat(age*2, 3) − 1 lies in [−1, 2). Its floor is −1, 0 or 1, giving a roll of
                // −6°, 0° or +6°, each held for 0.5 s.
                roll = Mathf.Floor(Mathf.Repeat(age * 2f, 3f) - 1f) * 6f;
                break;

            case Dose.Salvia:
                // Spinning fast, rolling and nodding.
                yaw = age * 320f;
                roll = Mathf.Sin(age * 5f) * 18f;
                pitch = Mathf.Sin(age * 3.7f) * 12f;
                break;

            default:
                // Shrooms: a loose wobble.
                roll  = Mathf.Sin(age * 3f) * 12f;
                pitch = Mathf.Sin(age * 2.3f) * 7f;
                break;
        }

        // Body pose: rotate and lift the avatar relative to its rest pose.
        if (t.Body != null)
        {
            // Slerping from the rest rotation by w means w = 0 writes the rest pose back exactly.
            Quaternion want = t.BodyRot0 * Quaternion.Euler(pitch, yaw, roll);
            t.Body.localRotation = Quaternion.Slerp(t.BodyRot0, want, w);
            t.Body.localPosition = t.BodyPos0 + Vector3.up * sink * w;
        }

        // Head and arms are only turned while the animator is live; the body swing above lands regardless.
        if (!t.Anim.isActiveAndEnabled) return;

        // Arm and head axes follow the posed body when there is one, so they turn with the spin.
        Transform basis = t.Body != null ? t.Body : t.Npc.transform;
        Vector3 fwd = basis.forward, right = basis.right;

        switch (k)
        {
            case Dose.Lsd:
                // Arms out to the sides, fluttering, head bobbing.
                float flap = 25f * Mathf.Sin(age * 4f);
                Turn(t, t.LArm, fwd, (-135f - flap) * w);                  // one arm out to the side
                Turn(t, t.RArm, fwd, (135f + 25f * Mathf.Sin(age * 4f + 1.6f)) * w);
                Turn(t, t.LFore, fwd,  -30f * Mathf.Sin(age * 6f) * w);
                Turn(t, t.RFore, fwd,   30f * Mathf.Sin(age * 6f + 1f) * w);
                Turn(t, t.Head, right,  14f * Mathf.Sin(age * 5f) * w);
                Turn(t, t.Neck, fwd,    10f * Mathf.Sin(age * 2.5f) * w);
                break;

            case Dose.Opioid: case Dose.Carfentanil:
                // Head sways loose and drops, arms limp at his sides.
                Turn(t, t.Spine, right, (14f + 6f * Mathf.Sin(age * 0.8f)) * w);
                Turn(t, t.Head,  right, (38f + 10f * Mathf.Sin(age * 1.1f)) * w);
                Turn(t, t.LArm, fwd, 6f * w); Turn(t, t.RArm, fwd, -6f * w);
                break;

            case Dose.Weed:
            {
                bool fit = now < t.FitUntil;
                float r = fit ? Mathf.Abs(Mathf.Sin(age * 9f)) : 0f;
                // A fit turns the silly lean into helpless laughter: doubled over, head shaking, arms in.
                Turn(t, t.Spine, right,  (fit ? 10f + 28f * r : 4f) * w);
                Turn(t, t.Head,  right,  (fit ? -25f * r : 8f * Mathf.Sin(age * 1.7f)) * w);
                Turn(t, t.LArm, right,   (fit ? -45f : -8f) * w); Turn(t, t.RArm, right, (fit ? -45f : -8f) * w);
                Turn(t, t.LFore, right,  (fit ? -60f : 0f) * w);  Turn(t, t.RFore, right, (fit ? -60f : 0f) * w);
                break;
            }

            case Dose.Pcp: case Dose.Steroid:
                // Arms flail wide and up-and-down, head back.
                float flail = 10f * Mathf.Sin(age * 8f);
                Turn(t, t.LArm, fwd, (-85f - flail) * w); Turn(t, t.RArm, fwd, (85f + flail) * w);
                Turn(t, t.LFore, fwd, -95f * w);          Turn(t, t.RFore, fwd, 95f * w);
                Turn(t, t.Chest, right, -10f * w);
                Turn(t, t.Head, right, (-15f + 6f * Mathf.Sin(age * 11f)) * w);
                break;

            case Dose.Ketamine:
                // Arms out a little, chin up.
                Turn(t, t.LArm, fwd, (-25f - 10f * Mathf.Sin(age * 0.5f)) * w);
                Turn(t, t.RArm, fwd, (25f + 10f * Mathf.Sin(age * 0.5f + 1f)) * w);
                Turn(t, t.Head, right, -28f * w);                         // chin up, eyes up
                Turn(t, t.Neck, fwd,  14f * Mathf.Sin(age * 0.3f) * w);
                break;

            case Dose.Dxm:
                Turn(t, t.LArm, right, -20f * w); Turn(t, t.RArm, right, -20f * w);
                Turn(t, t.LFore, right, -90f * w); Turn(t, t.RFore, right, -90f * w);
                // The head snaps between +15° and −15° every half second.
                Turn(t, t.Head, fwd, (Mathf.Floor(age * 2f) % 2 == 0 ? 15f : -15f) * w);
                break;

            case Dose.Salvia:
                // Arms windmilling, head craned.
                Turn(t, t.LArm, fwd, (-60f - 60f * Mathf.Sin(age * 9f)) * w);
                Turn(t, t.RArm, fwd, (60f + 60f * Mathf.Sin(age * 9f + 2f)) * w);
                Turn(t, t.Head, right, -30f * w);
                break;

            default:
                // Shrooms: arms up for six seconds, then arms down and a look around.
                if (Mathf.Repeat(age, 12f) < 6f)
                {
                    Turn(t, t.LArm, right, -70f * w); Turn(t, t.RArm, right, -70f * w);
                    Turn(t, t.LFore, right, -55f * w); Turn(t, t.RFore, right, -55f * w);
                    Turn(t, t.Head, right, (25f + 8f * Mathf.Sin(age * 3f)) * w);
                }
                else
                {
                    Turn(t, t.LArm, fwd,   -85f * w);
                    Turn(t, t.RArm, fwd,    85f * w);          // arms down…
                    Turn(t, t.Head, right, -38f * w);          // …and look up…
                    Turn(t, t.Chest, fwd,   15f * Mathf.Sin(age * 2f) * w);  // …and around.
                }
                break;
        }
    }

    /// <summary>Turn a bone about a WORLD axis, leaving it where the animation put it.</summary>
    private static void Turn(Trip t, Transform bone, Vector3 axis, float degrees)
    {
        // Bones missing on non-humanoid rigs come through as null. Angles under 0.01° aren't worth
        // a write.
        if (bone == null || Mathf.Abs(degrees) < 0.01f) return;
        nint k = bone.Pointer;
        Quaternion current = bone.localRotation;
        // Skip the turn when the bone still holds exactly the rotation this method left last time.
        // That means the animator hasn't rewritten it since, and turning again would stack a
        // second offset on top of the first.
        if (t.LastSet.TryGetValue(k, out var prev) && current.Equals(prev)) return;
        // Pre-multiplying applies the turn about a world axis on top of whatever pose the animator
        // produced this frame.
        bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
        // Store the result, not the incoming rotation, so the next call can tell whether the
        // animator has touched the bone since.
        t.LastSet[k] = bone.localRotation;
    }

    // --- reset ------------------------------------------------------------
    public static void Reset()
    {
        // Sober everyone up before letting go.
        foreach (Trip t in All.Values)
            try { Finish(t, true); }
            catch { }
        All.Clear();
        _npcs = Array.Empty<NPC>();
    }

    // =====================================================================
    private sealed class Trip
    {
        public NPC Npc;
        public Dose Kind;
        public ProductItemInstance Dose;
        public string DoseName;
        public bool EffectsOn;

        public float Hit, KickIn, End;
        public bool Started;

        public PoliceOfficer Cop;
        public VisionCone Cone; public float ConeOrig = 1f; public bool Blinded;
        public bool Slowed;

        public bool Green;

        public Animator Anim;
        public Transform Body;  public Vector3 BodyPos0; public Quaternion BodyRot0;
        public Transform Head, Neck, Spine, Chest, LArm, RArm, LFore, RFore;
        public Light Glow;

        public bool Scaled; public float BaseScale = 1f;
        public Vector3 Home;

        public float Seed;
        /// <summary>
        /// NodAt starts at −100 as the "never fallen" mark Collapse tests for.
        /// </summary>
        public float NextLine, NextMove, NextFx, NextStumble, NextNod, NextScale, NextCopCheck, NodAt = -100f;

        // Opioid / Salvia / Carfentanil: slumped over in a ragdoll.
        public bool Nodding;
        public float FitUntil, NextFit;

        // The rotation Turn last left on each bone, so a bone the animator hasn't reset isn't turned twice.
        public readonly Dictionary<nint, Quaternion> LastSet = new();
    }
}
