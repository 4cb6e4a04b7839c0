// Stand-in for the game itself: its items, the scene of a loaded save, saving, loading and leaving, and the
// game's own work each frame. Written from the callers, not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using MelonLoader.Utils;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>The game: Boot once, then Load/Save/Leave, and each frame Update, LateUpdate and OnGUI.
    /// The command back ends return the text to print.</summary>
    public static class World
    {
        public const float StartingCash = 1000f;
        /// <summary>Third-person equippables by asset path: what Avatar.SetEquippable loads.</summary>
        internal static readonly Dictionary<string, AvatarEquippable> Assets = new();
        private static Transform _prefabs;

        private static PlayerInventory Pockets => PlayerSingleton<PlayerInventory>.Instance;
        private static bool Loaded => Singleton<LoadManager>.Instance?.IsGameLoaded == true;
        internal static bool MenuOpen => Singleton<StorageMenu>.Instance?.IsOpen == true;
        /// <summary>The game reads its own keys and buttons only in play: not typing, no menu, the cursor locked.</summary>
        internal static bool KeysFree => !GameInput.IsTyping && !MenuOpen && Cursor.lockState == CursorLockMode.Locked;

        /// <summary>Game start: the services, the registry and the game's own items.</summary>
        public static void Boot()
        {
            var game = new GameObject("@Game");
            Object.DontDestroyOnLoad(game);
            Singleton<Registry>.Instance = game.AddComponent<Registry>();
            Singleton<SaveManager>.Instance = game.AddComponent<SaveManager>();
            Singleton<LoadManager>.Instance = game.AddComponent<LoadManager>();
            Singleton<StorageMenu>.Instance = game.AddComponent<StorageMenu>();
            Singleton<NotificationsManager>.Instance = game.AddComponent<NotificationsManager>();
            var holder = new GameObject("@Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            _prefabs = holder.transform;

            // The registry here holds only these few items (a clock, up to three guns with their
            // ammunition, and five drugs) and their definitions carry only the fields set below,
            // where the game registers a much larger catalogue.
            Item<StorableItemDefinition>("grandfatherclock", "Grandfather Clock", 1200f, 1);
            Gun<Equippable_RangedWeapon>("m1911", "M1911", 1000f, "M1911", "m1911mag", "M1911 Magazine", 40f, 1, 7, w => { });
            // STANDIN_NO_REVOLVER set: a game without its revolver.
            if (Environment.GetEnvironmentVariable("STANDIN_NO_REVOLVER") == null)
            Gun<Equippable_Revolver>("revolver", "Revolver", 1500f, "Revolver", "revolvercylinder", "Revolver Speed Loader", 60f, 1, 6, w =>
            {
                w.Damage = 60f; w.FireCooldown = 0.35f; w.Range = 50f; w.ReloadStartTime = 1.2f; w.AccuracyDropPerShot = 0.35f;
            });
            Gun<Equippable_PumpShotgun>("pumpshotgun", "Pump Shotgun", 2500f, "PumpShotgun", "shotgunshell", "Shotgun Shell", 8f, 20, 5, w =>
            {
                w.Damage = 12f; w.FireCooldown = 0.6f; w.Range = 25f; w.MinSpread = 6f; w.MaxSpread = 12f;
                w.ReloadType = Equippable_RangedWeapon.EReloadType.Individual; w.ReloadStartTime = 0.4f; w.ReloadEndTime = 0.4f;
                w.MustBeCocked = true; w.AutoCockAfterReload = true; w.CockTime = 0.5f;
            });
            foreach (var (id, name, type, price) in new[] { ("weed", "Weed", EDrugType.Marijuana, 25f), ("meth", "Meth", EDrugType.Methamphetamine, 60f),
                ("cocaine", "Cocaine", EDrugType.Cocaine, 80f), ("shrooms", "Shrooms", EDrugType.Shrooms, 40f), ("heroin", "Heroin", EDrugType.Heroin, 70f) })
                Item<ProductDefinition>(id, name, price, 20).DrugType = type;
            FreeCursor(true);
        }

        private static T Item<T>(string id, string name, float price, int stack) where T : StorableItemDefinition
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = d.ID = id;
            d.Name = name;
            d.Description = name + ".";
            d.BasePurchasePrice = price;
            d.StackLimit = stack;
            Registry.Instance.AddToRegistry(d);
            return d;
        }

        /// <summary>A gun item (its value the rounds loaded), its magazine item, its held prefab and its
        /// third-person twin at Avatar/Equippables/asset.</summary>
        private static void Gun<T>(string id, string name, float price, string asset, string magId, string magName, float magPrice,
            int magStack, int size, Action<T> tune) where T : Equippable_RangedWeapon
        {
            var gun = Item<IntegerItemDefinition>(id, name, price, 1);
            gun.DefaultValue = size;
            var w = Prefab("Equippable_" + name).AddComponent<T>();
            w.Magazine = Item<StorableItemDefinition>(magId, magName, magPrice, magStack);
            w.MagazineSize = size;
            tune(w);
            Part(w.transform, "Body", new Vector3(0.05f, 0.14f, 0.26f));
            var flash = new GameObject("Muzzle Flash");     // the flash effect, switched off between shots
            flash.transform.SetParent(w.transform, false);
            Part(flash.transform, "Flash", new Vector3(0.04f, 0.04f, 0.04f));
            flash.SetActive(false);
            new GameObject("FireSound").AddComponent<AudioSourceController>().transform.SetParent(w.transform, false);
            var twin = Prefab("Avatar_" + name).AddComponent<AvatarEquippable>();
            twin.AssetPath = "Avatar/Equippables/" + asset;
            Part(twin.transform, "Body", new Vector3(0.05f, 0.14f, 0.26f));
            Assets[twin.AssetPath] = twin;
            w.AvatarEquippable = twin;
            gun.Equippable = w;
        }

        private static GameObject Prefab(string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(_prefabs, false);
            return g;
        }

        /// <summary>A visible box without a collider. Its mesh is the box's size and its scale one, as a model's
        /// mesh scales evenly.</summary>
        private static GameObject Part(Transform parent, string name, Vector3 size)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(g.GetComponent<BoxCollider>());
            g.name = name;
            g.transform.SetParent(parent, false);
            var mesh = g.GetComponent<MeshFilter>().sharedMesh;
            mesh.vertices = mesh.vertices.Select(v => Vector3.Scale(v, size)).ToArray();
            return g;
        }

        /// <summary>A menu opening frees the cursor and holds the view and the feet; closing gives them back.</summary>
        internal static void FreeCursor(bool free)
        {
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = free;
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            if (pc != null) pc.canLook = !free;
            var pm = PlayerSingleton<PlayerMovement>.Instance;
            if (pm != null) pm.canMove = !free;
        }

        /// <summary>Opens save slot N: the scene, then the cash and pockets saved there (or a fresh start).</summary>
        public static void Load(int slot)
        {
            Leave();
            Build();
            var folder = Path.Combine(MelonEnvironment.UserDataDirectory, "Saves", "SaveGame_" + slot);
            Directory.CreateDirectory(folder);
            Singleton<SaveManager>.Instance.SaveFolder = folder;
            var money = Singleton<MoneyManager>.Instance;
            money.cashBalance = StartingCash;
            var file = Path.Combine(folder, "Game.json");
            if (File.Exists(file))
            {
                var j = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                money.cashBalance = j.GetProperty("Cash").GetSingle();
                if (ItemSet.TryDeserialize(j.GetProperty("Inventory").GetString(), out var set)) set.LoadTo(Pockets.hotbarSlots);
            }
            Singleton<LoadManager>.Instance.IsGameLoaded = true;
            FreeCursor(false);
            Log.Write($"[Game] Loaded SaveGame_{slot}.");
        }

        /// <summary>Raises the save event, then writes the game's own data: cash and pockets.</summary>
        public static void Save()
        {
            if (!Loaded) { Log.Write("[Game] No game loaded: nothing saved."); return; }
            var sm = Singleton<SaveManager>.Instance;
            sm.RaiseSaveStart();
            // Only the cash and the hotbar are written, together in one Game.json, where the game
            // saves far more of the world, such as its properties and time.
            var data = new { Cash = Singleton<MoneyManager>.Instance.cashBalance, Inventory = new ItemSet(Pockets.hotbarSlots).GetJSON() };
            File.WriteAllText(Path.Combine(sm.SaveFolder, "Game.json"), JsonSerializer.Serialize(data));
            Log.Write($"[Game] Saved to {Path.GetFileName(sm.SaveFolder)}.");
        }

        /// <summary>Back to the main menu: the scene is destroyed (objects kept by DontDestroyOnLoad stay).</summary>
        public static void Leave()
        {
            if (!Loaded) return;
            Singleton<StorageMenu>.Instance.Close();
            Scene.Unload();
            Singleton<LoadManager>.Instance.IsGameLoaded = false;
            Singleton<SaveManager>.Instance.SaveFolder = null;
            FreeCursor(true);
            Log.Write("[Game] Left to the main menu.");
        }

        /// <summary>
        /// The scene of a save: a floor, the warehouse wall with Stan the arms dealer before it, facing the
        /// player 4 m away; civilians and a police officer further off.
        /// </summary>
        private static void Build()
        {
            Singleton<MoneyManager>.Instance = new GameObject("@Money").AddComponent<MoneyManager>();
            Solid("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            Solid("WarehouseWall", new Vector3(0f, 2f, 6.2f), new Vector3(30f, 4f, 0.4f));
            Npc<NPC>("Stan", new Vector3(0f, 0f, 5f), 180f).gameObject.AddComponent<DialogueController_ArmsDealer>();
            Npc<NPC>("Anna", new Vector3(-8f, 0f, -4f), 90f);
            Npc<NPC>("Ben", new Vector3(6f, 0f, -6f), 90f).Route = new[] { new Vector3(12f, 0f, -6f), new Vector3(6f, 0f, -6f) };
            Npc<NPC>("Carla", new Vector3(9f, 0f, 3f), 270f);
            Npc<PoliceOfficer>("Dale", new Vector3(-6f, 0f, -10f), 0f);

            var p = new GameObject("Player");
            p.transform.position = new Vector3(0f, 0f, 1f);
            var box = p.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.9f, 0f);
            box.size = new Vector3(0.5f, 1.8f, 0.5f);
            var player = Player.Local = p.AddComponent<Player>();
            player.Avatar = Body(p.transform);
            player.Avatar.ShowMeshes(false);
            PlayerSingleton<PlayerInventory>.Instance = p.AddComponent<PlayerInventory>();
            PlayerSingleton<PlayerMovement>.Instance = p.AddComponent<PlayerMovement>();
            var eye = new GameObject("PlayerCamera") { tag = "MainCamera" };
            eye.transform.SetParent(p.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var pc = PlayerSingleton<PlayerCamera>.Instance = eye.AddComponent<PlayerCamera>();
            pc.Camera = eye.AddComponent<Camera>();
            pc.Camera.fieldOfView = PlayerCamera.HipFOV;
            var arms = new GameObject("ViewmodelAvatar");
            arms.transform.SetParent(eye.transform, false);
            var vm = Singleton<ViewmodelAvatar>.Instance = arms.AddComponent<ViewmodelAvatar>();
            vm.Hand = new GameObject("RightHand").transform;
            vm.Hand.SetParent(arms.transform, false);
            vm.SetBoneTransforms();
        }

        private static void Solid(string name, Vector3 at, Vector3 size)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            g.AddComponent<BoxCollider>().size = size;
        }

        private static T Npc<T>(string name, Vector3 at, float yaw) where T : NPC
        {
            var g = new GameObject(name);
            g.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            var box = g.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.9f, 0f);
            box.size = new Vector3(0.5f, 1.8f, 0.35f);
            var npc = g.AddComponent<T>();
            npc.Avatar = Body(g.transform);
            return npc;
        }

        /// <summary>A humanoid body: an animator over bones named as it expects, a mesh, a right hand.</summary>
        private static Avatar Body(Transform owner)
        {
            var g = new GameObject("Avatar");
            g.transform.SetParent(owner, false);
            var av = g.AddComponent<Avatar>();
            g.AddComponent<Animator>();
            Transform Bone(string name, Transform parent, float x, float y)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.localPosition = new Vector3(x, y, 0f);
                av.Bones.Add(t);
                return t;
            }
            var chest = Bone("Chest", Bone("Spine", Bone("Hips", g.transform, 0f, 1f), 0f, 0.1f), 0f, 0.25f);
            Bone("Head", Bone("Neck", chest, 0f, 0.25f), 0f, 0.1f);
            Bone("LeftHand", Bone("LeftLowerArm", Bone("LeftUpperArm", chest, -0.2f, 0.2f), 0f, -0.3f), 0f, -0.25f);
            av.Hand = Bone("RightHand", Bone("RightLowerArm", Bone("RightUpperArm", chest, 0.2f, 0.2f), 0f, -0.3f), 0f, -0.25f);
            Part(g.transform, "Body", new Vector3(0.5f, 1.8f, 0.35f)).transform.localPosition = new Vector3(0f, 0.9f, 0f);
            return av;
        }

        /// <summary>The game's frame before the mods': menu keys, hotbar, walking, the held item, the NPCs.</summary>
        public static void Update()
        {
            if (!Loaded) return;
            var dt = Time.deltaTime;
            if (MenuOpen && Input.GetKeyDown(KeyCode.Escape)) Singleton<StorageMenu>.Instance.Close();
            var inv = Pockets;
            if (KeysFree)
            {
                for (var i = 0; i < 8; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) inv.Equip(i);
                if (PlayerSingleton<PlayerMovement>.Instance.canMove)
                {
                    var t = Player.Local.transform;
                    var move = t.forward * (Held(KeyCode.W) - Held(KeyCode.S)) + t.right * (Held(KeyCode.D) - Held(KeyCode.A));
                    // Unlike the game, walking here moves the transform straight along the body's
                    // facing at 4 m/s, with no gravity, jumping, sprinting or collision; the input
                    // vector is normalized, so W plus D moves no faster than W alone.
                    t.position += move.normalized * 4f * dt;
                }
            }
            inv.Refresh();
            if (inv.equippable != null) inv.equippable.Tick(dt);
            // The NPCs are driven from here each frame through Tick, and Object.FindObjectsOfType
            // skips inactive objects, so a disabled NPC stops moving.
            foreach (var npc in Object.FindObjectsOfType<NPC>()) npc.Tick(dt);
        }

        private static float Held(KeyCode k) => Input.GetKey(k) ? 1f : 0f;

        /// <summary>After the mods' OnUpdate: the arms are posed, the FOV follows its override and the aim.</summary>
        public static void LateUpdate()
        {
            if (!Loaded) return;
            Singleton<ViewmodelAvatar>.Instance.SetBoneTransforms();
            var gun = Pockets.equippable as Equippable_RangedWeapon;
            PlayerSingleton<PlayerCamera>.Instance.UpdateFOV(gun != null ? gun.Aim * gun.MaxAimFOVReduction : 0f);
        }

        /// <summary>The game's own screen: notifications and the storage window.</summary>
        public static void OnGUI()
        {
            // The notifications and the storage window are drawn with Unity's immediate-mode GUI
            // as plain boxes and labels, standing in for the game's own interface.
            var shown = Singleton<NotificationsManager>.Instance.Shown;
            shown.RemoveAll(s => Time.unscaledTime > s.Until);
            for (var i = 0; i < shown.Count; i++) GUI.Box(new Rect(Screen.width - 420, 20 + 50 * i, 400, 44), shown[i].Text);
            if (!MenuOpen) return;
            var sm = Singleton<StorageMenu>.Instance;
            var slots = sm.OpenedOwner.ItemSlots;
            float x = Screen.width / 2f - 200f, y = Screen.height / 2f - 150f;
            GUI.Box(new Rect(x, y, 400, 60 + 30 * slots.Count), sm.TitleLabel.text);
            GUI.Label(new Rect(x + 10, y + 25, 380, 25), sm.SubtitleLabel.text);
            for (var i = 0; i < slots.Count; i++) GUI.Label(new Rect(x + 10, y + 55 + 30 * i, 380, 25), $"{i + 1}: {Show(slots[i])}");
        }

        private static string Show(ItemSlot s) => s.ItemInstance?.ToString() ?? "empty";
        private static string Show(Vector3 p) => $"({p.x:0.0}, {p.y:0.0}, {p.z:0.0})";
        private const string NoGame = "No game loaded.";

        public static string Goto(Vector3 point)
        {
            if (!Loaded) return NoGame;
            // The position is set directly, with no check for what is there, so a point inside a
            // wall or below the floor is taken as given.
            Player.Local.transform.position = point;
            return "At " + Show(point) + ".";
        }

        /// <summary>Turns the view to a point, as the mouse would; not while a menu holds the view.</summary>
        public static string Look(Vector3 point)
        {
            if (!Loaded) return NoGame;
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            if (!pc.canLook) return "The view is held by a menu.";
            pc.LookAlong(point - pc.transform.position);
            return "Looking at " + Show(point) + ".";
        }

        /// <summary>Looks at an active object: the middle of its collider, or its position.</summary>
        public static string LookAt(string name)
        {
            var g = Loaded ? GameObject.Find(name) : null;
            if (g == null) return Loaded ? $"No active object named {name}." : NoGame;
            var box = g.GetComponent<BoxCollider>();
            return Look(box != null ? g.transform.TransformPoint(box.center) : g.transform.position);
        }

        /// <summary>Sets the cash on hand.</summary>
        public static string Cash(float amount)
        {
            if (!Loaded) return NoGame;
            Singleton<MoneyManager>.Instance.cashBalance = amount;
            return $"Cash ${amount:0.##}.";
        }

        public static string Give(string id, int n)
        {
            if (!Loaded) return NoGame;
            var def = Registry.GetItem<ItemDefinition>(id);
            if (def == null) return $"No item '{id}'.";
            var inst = def.GetDefaultInstance(n);
            if (!Pockets.CanItemFitInInventory(inst, n)) return $"No room for {n} x {def.Name}.";
            Pockets.AddItemToInventory(inst);
            return $"Gave {n} x {def.Name} ({def.ID}).";
        }

        /// <summary>Holds hotbar slot n (1-8); 0 puts it away.</summary>
        public static string Equip(int n)
        {
            if (!Loaded) return NoGame;
            if (n < 0 || n > 8) return "Hotbar slots are 1 to 8 (0 puts away).";
            var inv = Pockets;
            if (n == 0) inv.Equip(-1);
            else if (inv.equippedSlot != inv.hotbarSlots[n - 1]) inv.Equip(n - 1);
            return inv.equippedSlot == null ? "Hands empty." : $"Holding slot {n}: {Show(inv.equippedSlot)}.";
        }

        public static string Inv()
        {
            if (!Loaded) return NoGame;
            var inv = Pockets;
            var lines = new List<string> { $"Cash ${Singleton<MoneyManager>.Instance.cashBalance:0.##}" };
            for (var i = 0; i < inv.hotbarSlots.Count; i++)
                lines.Add($"{i + 1}{(inv.hotbarSlots[i] == inv.equippedSlot ? "*" : "")}: {Show(inv.hotbarSlots[i])}");
            return string.Join("\n", lines);
        }

        public static string Npcs()
        {
            var all = Object.FindObjectsOfType<NPC>();
            return all.Length == 0 ? "No NPCs." : string.Join("\n", all.Select(n => n.Describe()));
        }

        public static string Storage()
        {
            if (!MenuOpen) return "No storage open.";
            var sm = Singleton<StorageMenu>.Instance;
            var slots = sm.OpenedOwner.ItemSlots;
            return $"{sm.TitleLabel.text} ({sm.SubtitleLabel.text})\n" + string.Join("\n", slots.Select((s, i) => $"{i + 1}: {Show(s)}"));
        }

        /// <summary>Moves what hotbar slot `hotbar` holds into storage slot `slot` (both from 1), as far as it fits.</summary>
        public static string StoragePut(int hotbar, int slot)
        {
            if (!TryGetMoveSlots(hotbar, slot, out var owner, out var from, out var to)) return "No storage open, or no such slot.";
            var item = from.ItemInstance;
            var n = item == null ? 0 : Math.Min(from.Quantity, to.Room(item));
            if (n <= 0) return item == null ? "That hotbar slot is empty." : "It doesn't fit there.";
            if (to.ItemInstance == null) owner.SetStoredInstance(null, slot - 1, item.GetCopy(n));
            else owner.SetItemSlotQuantity(slot - 1, to.Quantity + n);
            from.ChangeQuantity(-n);
            return $"Put {n} x {item.Name} in storage slot {slot}.";
        }

        /// <summary>Moves what storage slot `slot` holds into hotbar slot `hotbar` (both from 1), as far as it fits.</summary>
        public static string StorageTake(int slot, int hotbar)
        {
            if (!TryGetMoveSlots(hotbar, slot, out var owner, out var to, out var from)) return "No storage open, or no such slot.";
            var item = from.ItemInstance;
            var n = item == null ? 0 : to.Put(item, from.Quantity);
            if (n <= 0) return item == null ? "That storage slot is empty." : "It doesn't fit there.";
            if (n == from.Quantity) owner.SetStoredInstance(null, slot - 1, null);
            else owner.SetItemSlotQuantity(slot - 1, from.Quantity - n);
            return $"Took {n} x {item.Name} into hotbar slot {hotbar}.";
        }

        private static bool TryGetMoveSlots(int hotbar, int slot, out IItemSlotOwner owner, out ItemSlot pocket, out ItemSlot stored)
        {
            owner = MenuOpen ? Singleton<StorageMenu>.Instance.OpenedOwner : null;
            var slots = owner?.ItemSlots;
            var ok = slots != null && hotbar >= 1 && hotbar <= 8 && slot >= 1 && slot <= slots.Count;
            pocket = ok ? Pockets.hotbarSlots[hotbar - 1] : null;
            stored = ok ? slots[slot - 1] : null;
            return ok;
        }

        /// <summary>Joins lobby id owned by owner (the local player is 76561190000000001); 0 0 leaves.</summary>
        public static string Lobby(ulong id, ulong owner)
        {
            var lobby = Singleton<Lobby>.Instance;
            if (id == 0)
            {
                if (lobby != null) Object.Destroy(lobby.gameObject);
                return "Not in a lobby.";
            }
            if (lobby == null)
            {
                var g = new GameObject("@Lobby");
                Object.DontDestroyOnLoad(g);
                lobby = Singleton<Lobby>.Instance = g.AddComponent<Lobby>();
            }
            lobby.LobbyID = id;
            Il2CppSteamworks.SteamMatchmaking.Owners[id] = owner;
            return $"In lobby {id}, owned by {owner} ({(lobby.IsHost ? "host" : "guest")}).";
        }

        public static string FindObject(string name)
        {
            var g = GameObject.Find(name);
            return g == null ? $"No active object named {name}." : $"{name} at {Show(g.transform.position)}, active {g.activeInHierarchy}.";
        }
    }
}
