/*
 * Holds a fixed catalog of gun definitions. Each GunSpec carries the gun's price, ballistics,
 * magazine sizes, sound, ammo item and which attachments it mounts. When Guns is first used, its
 * static constructor derives each ammo id from the gun id and indexes the guns by id without
 * regard to case. Get and ByAmmo look guns up by gun id or ammo id. Stats renders a spec as one
 * line of stat text for a given magazine size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArsenalMod;

/// <summary>One generated gun: a catalog entry, the donor it was cut from, and the
/// parameters that make it feel different from it.</summary>
sealed class GunSpec
{
    /// <summary>
    /// Id is the key for Get and the stem of AmmoId. Ids are matched without regard to case, so no
    /// two entries should differ only by case.
    /// </summary>
    public string Id, Name, Model, Kind, Blurb;
    /// <summary>
    /// Every Shotgun-donor entry (SMGs, rifles, the ARP and the shotguns) counts as Long, not only
    /// the guns with Kind "Shotgun".
    /// </summary>
    public Donor Donor;
    public float Price;
    public float Damage;
    /// <summary>
    /// Defaults to 1 for single-projectile guns. Stats prints "Damage x Pellets" only when this is
    /// above 1, so the Sawed-Off shows "28 x 10".
    /// </summary>
    public int Pellets = 1;
    /// <summary>
    /// Seconds between shots. Stats turns it into rounds per minute as 60 / Cooldown, so .16 gives
    /// 375/min and .055 gives about 1091/min.
    /// </summary>
    public float Cooldown;
    public float Range;
    public float MinSpread, MaxSpread;      // circle of confusion in degrees
    public float AimFov;
    public int Mag;
    /// <summary>
    /// Zero, or any value not above Mag, makes ExtMag false.
    /// </summary>
    public int MagExt;                      // the drum / extended mag, when the gun has one
    /// <summary>
    /// Headshot, Impact and AccDrop keep these defaults for any entry that does not set them.
    /// </summary>
    public float Headshot = 2f;
    public float Impact = 1f;
    public float AccDrop = 1f;
    public bool Auto;
    public bool Cocks;
    public float Pitch = 1f;                // gunshot pitch: deeper = lower, heavier gun
    public float Volume = 1f;
    /// <summary>
    /// Never set in the catalog entries. The static constructor writes Id + "_ammo", so "ar_snub"
    /// gets "ar_snub_ammo", and ByAmmo matches against that value.
    /// </summary>
    public string AmmoId;                   // filled below from the id
    public string AmmoName;
    public string AmmoModel;
    public float AmmoPrice;
    public bool Rounds;                     // buys boxes of loose rounds, not a magazine
    public bool RedDot, Scope, Muzzle, Under;  // which parts this gun mounts
    public bool Laser;                     // and whether it takes the laser

    /// <summary>
    /// True only when the extended capacity beats the standard one. Entries with MagExt = 0, such
    /// as the revolvers, the lever rifle and the sawed-off, give false.
    /// </summary>
    public bool ExtMag => MagExt > Mag;
    public bool Long => Donor == Donor.Shotgun;

    /// <summary>
    /// The caller passes the round count instead of Stats reading Mag. That lets the same spec
    /// describe its standard or extended magazine.
    /// </summary>
    public string Stats(int mag)
    {
        // Damage is formatted with no decimals. It is shown per pellet times the pellet count for
        // shotguns, and as a single number otherwise.
        string dmg = Pellets > 1 ? $"{Damage:0} x {Pellets}" : $"{Damage:0}";
        // The 0.05 s floor caps the displayed rate at 1200/min and prevents a division by zero
        // when Cooldown is 0 or negative.
        float rpm = 60f / Mathf.Max(0.05f, Cooldown);
        // For Compact 9 with mag 15 this yields "Damage 45   Fire rate 375/min   Range 40 m   15
        // rounds". Auto guns get " (full auto)" after the rate.
        return $"Damage {dmg}   Fire rate {rpm:0}/min{(Auto ? " (full auto)" : "")}   Range {Range:0} m   {mag} rounds";
    }
}

/// <summary>
/// Static registry of every gun. Its catalog list and id index are built once and read through Get,
/// ByAmmo and All.
/// </summary>
static class Guns
{
    /// <summary>
    /// Catalog order is the order ByAmmo scans. The specs are mutable objects shared by reference
    /// with ById, so changing a field through either one is seen by both.
    /// </summary>
    public static readonly List<GunSpec> All = new()
    {
        new GunSpec { Id = "ar_compact9",     Name = "Compact 9",       Model = "AR_Compact9",     Kind = "Pistol",     Donor = Donor.Pistol,     Price = 1800, Damage = 45,  Cooldown = .16f, Range = 40,  MinSpread = 3, MaxSpread = 10, AimFov = 9,  Mag = 15,  MagExt = 24,  AccDrop = .7f,  Pitch = 1.12f, Volume = .9f,
                      AmmoName = "Compact 9 Magazine", AmmoModel = "AR_MagItem", AmmoPrice = 45, RedDot = true, Muzzle = true, Laser = true,
                      Blurb = "A light, polymer-framed 9 mm. Fifteen rounds, quick to shoot, easy to hide." },
        new GunSpec { Id = "ar_slim43",       Name = "Slim 43X",        Model = "AR_Slim43",       Kind = "Pistol",     Donor = Donor.Pistol,     Price = 4200, Auto = true, Damage = 28, Cooldown = .06f,  Range = 30,  MinSpread = 5, MaxSpread = 18, AimFov = 8,  Mag = 10,  MagExt = 15,  AccDrop = .25f, Pitch = 1.20f, Volume = .9f,
                      AmmoName = "Slim 43X Magazine",  AmmoModel = "AR_MagItem", AmmoPrice = 40, RedDot = true, Muzzle = true, Laser = true,
                      Blurb = "A slim single-stack 9 mm in red and blue, with a switch on the back of the slide: full auto, ten rounds gone in a blink." },
        new GunSpec { Id = "ar_handcannon",   Name = "Hand Cannon",     Model = "AR_HandCannon",   Kind = "Pistol",     Donor = Donor.Pistol,     Price = 5500, Damage = 110, Cooldown = .55f,  Range = 50,  MinSpread = 4, MaxSpread = 14, AimFov = 12, Mag = 7,   MagExt = 10,  AccDrop = 1.8f,  Pitch = 0.78f, Volume = 1.25f, Impact = 2f,
                      AmmoName = "Hand Cannon Magazine", AmmoModel = "AR_MagItem", AmmoPrice = 60, RedDot = true, Muzzle = true, Laser = true,
                      Blurb = "A stainless .50 that kicks like a mule. Seven rounds, and every one of them counts." },
        new GunSpec { Id = "ar_machinepistol",Name = "Machine Pistol",  Model = "AR_MachinePistol",Kind = "Pistol",     Donor = Donor.Pistol,     Price = 6500, Auto = true, Damage = 30, Cooldown = .065f, Range = 30,  MinSpread = 5, MaxSpread = 16, AimFov = 7,  Mag = 25,  MagExt = 50,  AccDrop = .25f, Pitch = 1.20f,
                      AmmoName = "Machine Pistol Magazine", AmmoModel = "AR_MagItem", AmmoPrice = 70, RedDot = true, Muzzle = true, Laser = true,
                      Blurb = "Full auto in one hand. It empties a long magazine in a couple of seconds and goes wherever it likes." },
        new GunSpec { Id = "ar_autopistol",   Name = "Auto Pistol",     Model = "AR_AutoPistol",   Kind = "Pistol",     Donor = Donor.Pistol,     Price = 4800, Auto = true, Damage = 28, Cooldown = .055f, Range = 30,  MinSpread = 5, MaxSpread = 18, AimFov = 8,  Mag = 17,  MagExt = 33,  AccDrop = .22f, Pitch = 1.18f, Volume = .95f,
                      AmmoName = "Auto Pistol Magazine", AmmoModel = "AR_MagItem", AmmoPrice = 50, RedDot = true, Muzzle = true, Laser = true,
                      Blurb = "A 9 mm with a switch on the back of the slide. Flip it and it fires full auto: 17 rounds gone in a blink." },
        new GunSpec { Id = "ar_snub",         Name = "Snub Nose",       Model = "AR_Snub",         Kind = "Revolver",   Donor = Donor.Revolver,   Price = 900,  Damage = 65,  Cooldown = .30f,  Range = 30,  MinSpread = 5, MaxSpread = 14, AimFov = 6,  Mag = 5,   MagExt = 0,   Pitch = 1.10f,
                      AmmoName = ".38 Speed Loader",   AmmoModel = "AR_AmmoBox", AmmoPrice = 15, Laser = true, Muzzle = true,
                      Blurb = "A five-shot revolver with a two-inch barrel. Fits in a pocket, never jams." },
        new GunSpec { Id = "ar_magnum",       Name = "Magnum Hunter",   Model = "AR_Magnum",       Kind = "Revolver",   Donor = Donor.Revolver,   Price = 4200, Damage = 120, Cooldown = .50f,  Range = 60,  MinSpread = 3, MaxSpread = 12, AimFov = 12, Mag = 6,   MagExt = 0,   AccDrop = 1.6f,  Pitch = 0.82f, Volume = 1.2f, Impact = 2f,
                      AmmoName = ".44 Speed Loader",   AmmoModel = "AR_AmmoBox", AmmoPrice = 25, RedDot = true, Scope = true, Laser = true, Muzzle = true,
                      Blurb = "An eight-inch stainless revolver built for hunting. Takes a scope." },
        new GunSpec { Id = "ar_smg",          Name = "Compact SMG",     Model = "AR_SMG",          Kind = "SMG",        Donor = Donor.Shotgun,    Price = 9000, Auto = true, Damage = 32, Cooldown = .075f, Range = 45,  MinSpread = 3, MaxSpread = 12, AimFov = 12, Mag = 30,  MagExt = 50,  Impact = 2f,  AccDrop = .25f, Pitch = 1.15f, Volume = .85f,
                      AmmoName = "SMG Magazine",       AmmoModel = "AR_MagItem", AmmoPrice = 90, RedDot = true, Scope = true, Muzzle = true, Under = true, Laser = true,
                      Blurb = "A short, light submachine gun with a curved 30-round magazine and a collapsing stock." },
        new GunSpec { Id = "ar_drumsmg",      Name = "Drum SMG",        Model = "AR_DrumSMG",      Kind = "SMG",        Donor = Donor.Shotgun,    Price = 12000, Auto = true, Damage = 36, Cooldown = .085f, Range = 45,  MinSpread = 4, MaxSpread = 13, AimFov = 10, Mag = 50,  MagExt = 100, Impact = 2f,  AccDrop = .25f, Pitch = 0.95f,
                      AmmoName = "Drum Magazine",      AmmoModel = "AR_MagItem", AmmoPrice = 160, RedDot = true, Muzzle = true, Laser = true,
                      Blurb = "Walnut, blued steel and a 50-round drum. The old-school way to settle an argument." },
        new GunSpec { Id = "ar_draco",        Name = "Draco",           Model = "AR_Draco",        Kind = "AK pistol",   Donor = Donor.Shotgun,    Price = 11000, Auto = true, Damage = 46, Cooldown = .10f, Range = 70,  MinSpread = 3, MaxSpread = 15, AimFov = 10, Mag = 30,  MagExt = 40,  Impact = 2.5f,AccDrop = .35f, Pitch = 0.88f, Volume = 1.2f,
                      AmmoName = "Draco Magazine",     AmmoModel = "AR_MagItem", AmmoPrice = 100, RedDot = true, Muzzle = true, Laser = true,
                      Blurb = "A short AK pistol with wooden handguards and a curved 30-round magazine. Loud, wild and hard to keep on target." },
        new GunSpec { Id = "ar_rifle",        Name = "Assault Rifle",   Model = "AR_Rifle",        Kind = "Rifle",      Donor = Donor.Shotgun,    Price = 15000, Auto = true, Damage = 48, Cooldown = .10f, Range = 100, MinSpread = 1, MaxSpread = 9,  AimFov = 16, Mag = 30,  MagExt = 60,  Impact = 2.5f,AccDrop = .30f, Pitch = 0.90f, Volume = 1.1f,
                      AmmoName = "Rifle Magazine",     AmmoModel = "AR_MagItem", AmmoPrice = 110, RedDot = true, Scope = true, Muzzle = true, Under = true, Laser = true,
                      Blurb = "A flat-top rifle with a free-float rail. Full auto, 30 rounds, and it reaches across the street." },
        new GunSpec { Id = "ar_arp",          Name = "ARP",             Model = "AR_ARP",          Kind = "AR pistol",  Donor = Donor.Shotgun,    Price = 13500, Auto = true, Damage = 42, Cooldown = .085f, Range = 70,  MinSpread = 2, MaxSpread = 11, AimFov = 13, Mag = 30,  MagExt = 60,  Impact = 2.2f,AccDrop = .28f, Pitch = 1.0f, Volume = 1.15f,
                      AmmoName = "ARP Magazine",       AmmoModel = "AR_MagItem", AmmoPrice = 100, RedDot = true, Scope = true, Muzzle = true, Under = true, Laser = true,
                      Blurb = "A short AR with an arm brace instead of a stock. Full auto, 30 rounds, and small enough to keep in the car." },
        new GunSpec { Id = "ar_marksman",     Name = "Marksman Rifle",  Model = "AR_Marksman",     Kind = "Rifle",      Donor = Donor.Shotgun,    Price = 13000, Damage = 110, Cooldown = .35f, Range = 180, MinSpread = 0, MaxSpread = 6, AimFov = 22, Mag = 10,  MagExt = 20,  Headshot = 2.5f, Impact = 5f, AccDrop = 1f, Pitch = 0.85f, Volume = 1.15f,
                      AmmoName = "Marksman Magazine",  AmmoModel = "AR_MagItem", AmmoPrice = 60, RedDot = true, Scope = true, Muzzle = true, Laser = true,
                      Blurb = "A semi-auto precision rifle with a long barrel and a folding bipod. Put a scope on it." },
        new GunSpec { Id = "ar_lever",        Name = "Lever-Action Rifle",Model = "AR_Lever",      Kind = "Rifle",        Donor = Donor.Shotgun,    Price = 6000,  Cocks = true, Damage = 95, Cooldown = .45f, Range = 110, MinSpread = 1, MaxSpread = 8, AimFov = 15, Mag = 8, MagExt = 0, Headshot = 2.3f, Impact = 4f, AccDrop = 1f, Pitch = 0.95f,
                      AmmoName = ".30 Rounds",        AmmoModel = "AR_AmmoBox", AmmoPrice = 4, Rounds = true, RedDot = true, Scope = true, Muzzle = true, Laser = true,
                      Blurb = "Walnut and blued steel. Work the lever between shots. Eight rounds in the tube." },
        new GunSpec { Id = "ar_sawedoff",     Name = "Sawed-Off",         Model = "AR_SawedOff",    Kind = "Shotgun",     Donor = Donor.Shotgun,    Price = 3500,  Damage = 28, Pellets = 10, Cooldown = .22f, Range = 20, MinSpread = 18, MaxSpread = 24, AimFov = 3, Mag = 2, MagExt = 0, Headshot = 2f, Impact = 1.5f, AccDrop = 1f, Pitch = 0.85f, Volume = 1.3f,
                      AmmoName = "Buckshot Shells",     AmmoModel = "AR_ShellBox", AmmoPrice = 5, Rounds = true, Laser = true, Muzzle = true,
                      Blurb = "Both barrels, close up. Two shells, a wide spread and a lot of noise." },
        new GunSpec { Id = "ar_autoshotgun",  Name = "Auto Shotgun",      Model = "AR_AutoShotgun", Kind = "Shotgun",     Donor = Donor.Shotgun,    Price = 12500, Damage = 22, Pellets = 8,  Cooldown = .26f, Range = 28, MinSpread = 13, MaxSpread = 17, AimFov = 6, Mag = 8, MagExt = 20, Headshot = 2f, Impact = 1.2f, AccDrop = .6f, Pitch = 0.92f, Volume = 1.15f,
                      AmmoName = "Shotgun Magazine",    AmmoModel = "AR_MagItem", AmmoPrice = 50, RedDot = true, Under = true, Laser = true, Muzzle = true,
                      Blurb = "A semi-auto combat shotgun fed from a box magazine. Pull the trigger as fast as you like." },
    };

    // gun id -> the gun spec
    static readonly Dictionary<string, GunSpec> ById = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Runs once, before the first access to any Guns member. By then All and ById are already
    /// initialized in declaration order, so both are populated here.
    /// </summary>
    static Guns()
    {
        // The ammo id must be set before any ByAmmo call. Indexing by assignment means a duplicate
        // id would leave only the later spec in ById while All still holds both.
        foreach (var g in All) { g.AmmoId = g.Id + "_ammo"; ById[g.Id] = g; }
    }

    /// <summary>
    /// Returns null for a null id, since a null dictionary key would throw, and for an unknown id.
    /// Matching ignores case, so "AR_SNUB" finds the Snub Nose.
    /// </summary>
    public static GunSpec Get(string id) => id != null && ById.TryGetValue(id, out var g) ? g : null;
    /// <summary>
    /// Looks a gun up from its ammo item id, such as "ar_magnum_ammo" giving Magnum Hunter.
    /// </summary>
    public static GunSpec ByAmmo(string id)
    {
        // A linear scan of All that returns the first match and ignores case. A null id equals no
        // AmmoId, because all of them are set, so it falls through to null.
        foreach (var g in All) if (string.Equals(g.AmmoId, id, System.StringComparison.OrdinalIgnoreCase)) return g;
        return null;
    }
}
