/*
 * Lists the six gun attachments by id, with a shop record for each: display name, model name,
 * price and description. Get finds a record by id, and Fits maps each id to the GunSpec flag
 * saying whether a gun takes it; Loadouts.Loadout stores these same ids.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Money;
using S2_AR.ElleFen;
using UnityEngine;
using S2_AR.WoodKit;

namespace ArsenalMod
{
    /// <summary>
    /// The attachments sold for the guns: their ids, names, models, prices and descriptions, and which gun takes which.
    /// </summary>
    internal static class Parts
    {
        /// <summary>
        /// These strings are what Loadout keeps in Optic and what saved rows hold, so renaming one
        /// leaves saved setups pointing at an id nothing matches.
        /// </summary>
        public const string RedDot = "ar_reddot", Scope = "ar_scope", Suppressor = "ar_suppressor",
                            Laser = "ar_laser", Grip = "ar_grip", ExtMag = "ar_extmag";

        public sealed class Part
        {
            /// <summary>
            /// Model names the object shown for the part; for the extended mag it is "AR_MagItem"
            /// rather than an "AT_" name.
            /// </summary>
            public string Id, Name, Model, Blurb;
            /// <summary>
            /// Price is a float, e.g. 600 for the red dot.
            /// </summary>
            public float Price;
        }

        // ReSharper disable StringLiteralTypo
        public static readonly Part[] All =
        {
            new Part { Id = RedDot, Name = "Red Dot Sight", Model = "AT_RedDot", Price = 600,
                Blurb = "A reflex sight. Aim faster, a little more zoom, and a red dot right where the shot goes." },
            new Part { Id = Scope, Name = "Long Scope", Model = "AT_Scope", Price = 1500,
                Blurb = "A 4x scope for rifles, SMGs and the Magnum. Right-click to look down it." },
            new Part { Id = Suppressor, Name = "Suppressor", Model = "AT_Suppressor", Price = 2500,
                Blurb = "Fits every gun. Quiet shots and no muzzle flash: people and police don't hear them, so nobody panics or calls the cops over the noise." },
            new Part { Id = Laser, Name = "Laser Sight", Model = "AT_Laser", Price = 800,
                Blurb = "A red laser that shows where you're pointing, and much tighter shooting from the hip." },
            new Part { Id = Grip, Name = "Foregrip", Model = "AT_Grip", Price = 450,
                Blurb = "A vertical grip for long guns. Less kick, so the shots stay together." },
            new Part { Id = ExtMag, Name = "Extended Mag Kit", Model = "AR_MagItem", Price = 1200,
                Blurb = "A bigger magazine for any gun that takes one: about twice the rounds." },
        };
        // ReSharper restore StringLiteralTypo
        public const string Rack = "ar_rack";

        /// <summary>
        /// A straight scan of the six parts using ordinal, case-sensitive comparison, unlike the
        /// Loadouts dictionary, which ignores case.
        /// </summary>
        public static Part Get(string id)
        {
            foreach (var p in All) if (p.Id == id) return p;
            // An unknown id, or null, gives null.
            return null;
        }

        /// <summary>Whether the gun takes the part.</summary>
        public static bool Fits(GunSpec g, string part) => part switch
        {
            RedDot => g.RedDot,
            Scope => g.Scope,
            Suppressor => g.Muzzle,
            Laser => g.Laser,
            Grip => g.Under,
            ExtMag => g.ExtMag,
            _ => false,
        };
    }
}
