/*
 * Keeps one Loadout per gun id in memory and stores them as text rows. A host reads them from the
 * save's data under "Loadouts" and writes them back through Save. A guest reads and writes a file
 * named after the lobby owner's Steam id, written on each Changed and on Unload. Load must run
 * first: until it sets _loaded, neither saving path writes anything. Version goes up on every
 * Load, Changed and Unload, so a reader holding an older copy knows to fetch its loadout again.
 */
using System;
using System.Collections.Generic;
using S2_AR.ElleFen;
using S2_AR.WoodKit;

namespace ArsenalMod
{
    /// <summary>
    /// Which attachments and skins are on which gun, per save. A host keeps them in the save's data under one key;
    /// a guest keeps them in a file per lobby owner.
    /// </summary>
    internal static class Loadouts
    {
        /// <summary>
        /// Keys compare ignoring case, so "AR" and "ar" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Loadout> All =
            new Dictionary<string, Loadout>(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded;
        public static int Version;

        internal sealed class Loadout
        {
            /// <summary>
            /// An empty string means no optic; since both optics live in this one field, a gun
            /// carries at most one at a time.
            /// </summary>
            public string Optic = "";               // "", ar_reddot or ar_scope
            public bool Suppressor, Laser, Grip, ExtMag;
            public string Skin = "factory";
            /// <summary>The skins owned for this gun.</summary>
            public readonly HashSet<string> Owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "factory" };

            /// <summary>
            /// The optic counts as one attachment, so the highest Count is five.
            /// </summary>
            public int Count => (Optic != "" ? 1 : 0) + (Suppressor ? 1 : 0) + (Laser ? 1 : 0) + (Grip ? 1 : 0) + (ExtMag ? 1 : 0);

            /// <summary>
            /// Any id not listed, null included, gives false.
            /// </summary>
            public bool Has(string part) => part switch
            {
                Parts.RedDot => Optic == Parts.RedDot,
                Parts.Scope => Optic == Parts.Scope,
                Parts.Suppressor => Suppressor,
                Parts.Laser => Laser,
                Parts.Grip => Grip,
                Parts.ExtMag => ExtMag,
                _ => false,
            };

            public void Set(string part, bool on)
            {
                switch (part)
                {
                    // Turning the red dot on replaces a scope; turning it off clears Optic only
                    // when the red dot is the one on, so Optic "ar_scope" with Set(RedDot, false)
                    // stays "ar_scope". Unknown part ids change nothing.
                    case Parts.RedDot: Optic = on ? Parts.RedDot : Optic == Parts.RedDot ? "" : Optic; break;
                    case Parts.Scope: Optic = on ? Parts.Scope : Optic == Parts.Scope ? "" : Optic; break;
                    case Parts.Suppressor: Suppressor = on; break;
                    case Parts.Laser: Laser = on; break;
                    case Parts.Grip: Grip = on; break;
                    case Parts.ExtMag: ExtMag = on; break;
                }
            }
        }

        /// <summary>
        /// A null id gives null; an unknown id gets a fresh empty loadout, stored so later calls
        /// return that same object.
        /// </summary>
        public static Loadout Of(string gunId)
        {
            if (gunId == null) return null;
            if (!All.TryGetValue(gunId, out var l)) All[gunId] = l = new Loadout();
            return l;
        }

        /// <summary>
        /// A host's change is written later by Save; only a guest's is written at once.
        /// </summary>
        public static void Changed() { Version++; SaveGuest(); }

        private static string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in All)
            {
                var l = kv.Value;
                // One row per gun: id|optic|suppressor|laser|grip|extmag|skin|owned, with flags as
                // 1 or 0, owned skins joined by commas, and a newline after each row.
                sb.Append(kv.Key).Append('|').Append(l.Optic).Append('|')
                  .Append(l.Suppressor ? 1 : 0).Append('|').Append(l.Laser ? 1 : 0).Append('|').Append(l.Grip ? 1 : 0).Append('|').Append(l.ExtMag ? 1 : 0).Append('|')
                  .Append(l.Skin).Append('|').Append(string.Join(",", l.Owned)).Append('\n');
            }
            return sb.ToString();
        }

        private static void Deserialize(string s)
        {
            // Cleared first, so null or empty input leaves no loadouts at all.
            All.Clear();
            if (string.IsNullOrEmpty(s)) return;
            foreach (var row in s.Split('\n'))
            {
                var f = row.Split('|');
                // Rows with fewer than eight fields, such as the empty one after the final
                // newline, and rows naming a gun Guns.Get doesn't know are skipped.
                if (f.Length < 8 || Guns.Get(f[0]) == null) continue;
                var l = new Loadout { Optic = f[1], Suppressor = f[2] == "1", Laser = f[3] == "1", Grip = f[4] == "1", ExtMag = f[5] == "1",
                                      Skin = string.IsNullOrEmpty(f[6]) ? "factory" : f[6] };
                // Owned already holds "factory" from its initializer, and empty names are skipped.
                foreach (var o in f[7].Split(',')) if (o.Length > 0) l.Owned.Add(o);
                // An empty or unknown skin falls back to "factory"; if a gun id repeats, the later
                // row wins.
                if (Skins.Get(l.Skin) == null) l.Skin = "factory";
                All[f[0]] = l;
            }
        }

        public static void Load()
        {
            _loaded = true;
            Deserialize(FortifyApi.IsGuest
                ? ReadGuest()
                : FortifyApi.GetData("Loadouts"));
            Version++;
        }

        public static void Save()
        {
            // Nothing is written before Load, and a guest never writes to the save.
            if (_loaded && !FortifyApi.IsGuest) FortifyApi.SetData("Loadouts", Serialize());
        }

        public static void Unload()
        {
            // Written before _loaded is cleared, since SaveGuest does nothing once it is false.
            SaveGuest();
            _loaded = false;
            All.Clear();
            Version++;
        }

        private static string GuestFile()
        {
            try
            {
                // No lobby, or a lobby id of zero, gives null, and both guest reads and writes are
                // then skipped.
                if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Networking.Lobby>.Instance == null || Shared.LobbyId() == 0) return null;
                var owner = Il2CppSteamworks.SteamMatchmaking.GetLobbyOwner(new Il2CppSteamworks.CSteamID { m_SteamID = Shared.LobbyId() });
                if (owner.m_SteamID == 0) return null;
                var dir = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "Arsenal", "Coop");
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, owner.m_SteamID + ".txt");
            }
            catch { return null; }
        }

        // A guest's setups are kept per lobby instead, keyed by who owns it.
        // The next time they're in that host's lobby the guns come back as they were; a host always uses the save's own data.
        private static string ReadGuest()
        {
            var f = GuestFile();
            // A missing file or a failed read gives null, which Deserialize treats as no loadouts.
            try { return f != null && System.IO.File.Exists(f) ? System.IO.File.ReadAllText(f) : null; } catch { return null; }
        }

        private static void SaveGuest()
        {
            if (!_loaded || !FortifyApi.IsGuest) return;
            var f = GuestFile();
            if (f == null) return;
            try { System.IO.File.WriteAllText(f, Serialize()); }
            catch (Exception e) { Kit.Log?.Warning("Couldn't keep your gun setups: " + e.Message); }
        }
    }
}
