// Stand-in for the game's core services (registry, input, singletons, saving, menus, cash, lobby):
// written from the callers, not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition the game knows, by ID (any case).</summary>
    public class Registry : Singleton<Registry>
    {
        private readonly Dictionary<string, ItemDefinition> _byId = new(StringComparer.OrdinalIgnoreCase);

        public static T GetItem<T>(string id) where T : ItemDefinition =>
            Instance != null && id != null && Instance._byId.TryGetValue(id, out var d) ? d.TryCast<T>() : null;

        public static bool ItemExists(string id) => GetItem<ItemDefinition>(id) != null;

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => new(_byId.Values);

        /// <summary>A definition with an ID already known replaces the old one.</summary>
        public void AddToRegistry(ItemDefinition def) => _byId[def.ID] = def;
    }

    /// <summary>The game's bindings: left button fires, right button aims; nothing unless World.KeysFree.</summary>
    public static class GameInput
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick }

        public static bool IsTyping { get; set; }

        // Each code is its mouse button's number.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButton(ButtonCode buttonCode) => StandIn.World.KeysFree && Input.GetMouseButton((int)buttonCode);

        public static bool GetButtonDown(ButtonCode code) => StandIn.World.KeysFree && Input.GetMouseButtonDown((int)code);
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>One live instance per type; null once its object is destroyed.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance { get => (UnityEngine.Object)_instance == null ? null : _instance; internal set => _instance = value; }
        public static bool InstanceExists => Instance != null;
    }

    /// <summary>The local player's parts: one live instance per type.</summary>
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T _instance;
        public static T Instance { get => (UnityEngine.Object)_instance == null ? null : _instance; internal set => _instance = value; }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>Saving: onSaveStart is raised before the game writes its own data into SaveFolder.</summary>
    public class SaveManager : Singleton<SaveManager>
    {
        public event Action onSaveStart;
        public string SaveFolder { get; internal set; }
        internal void RaiseSaveStart() => onSaveStart?.Invoke();
    }

    public class LoadManager : Singleton<LoadManager>
    {
        public bool IsGameLoaded { get; internal set; }
    }
}

namespace Il2CppScheduleOne.UI
{
    /// <summary>A text on screen.</summary>
    public class TextLabel
    {
        public string text { get; set; }
    }

    /// <summary>The storage window over an item-slot owner's slots. Opening it frees the cursor.</summary>
    public class StorageMenu : Singleton<StorageMenu>
    {
        public bool IsOpen { get; private set; }
        public IItemSlotOwner OpenedOwner { get; private set; }
        public TextLabel TitleLabel { get; } = new();
        public TextLabel SubtitleLabel { get; } = new();

        public void Open(IItemSlotOwner owner, string title, string subtitle, Il2CppSystem.Object entity)
        {
            OpenedOwner = owner;
            TitleLabel.text = title;
            SubtitleLabel.text = subtitle;
            IsOpen = true;
            StandIn.World.FreeCursor(true);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            OpenedOwner = null;
            StandIn.World.FreeCursor(false);
        }
    }

    /// <summary>Pop-up notifications, shown for a while and written to the log.</summary>
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        internal readonly List<(string Text, float Until)> Shown = new();

        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            StandIn.Log.Write($"[Notification] {title}: {subtitle}");
            Shown.Add(($"{title}: {subtitle}", Time.unscaledTime + duration));
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    /// <summary>The cash on hand in the loaded game.</summary>
    public class MoneyManager : Singleton<MoneyManager>
    {
        public float cashBalance;
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => cashBalance += change;
    }
}

namespace Il2CppScheduleOne.Networking
{
    /// <summary>The Steam lobby the player is in; absent outside one.</summary>
    public class Lobby : Singleton<Lobby>
    {
        public ulong LobbyID { get; internal set; }
        public bool IsHost =>
            Il2CppSteamworks.SteamMatchmaking.GetLobbyOwner(new() { m_SteamID = LobbyID }).m_SteamID == Il2CppSteamworks.SteamUser.GetSteamID().m_SteamID;
        public bool IsInLobby => LobbyID != 0;
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    /// <summary>Marks the arms dealer's dialogue.</summary>
    public class DialogueController_ArmsDealer : MonoBehaviour { }
}

// Namespaces the parts import without using a name from them: one type each, so they exist.
namespace Il2CppScheduleOne.Cartel { public class CartelDealer { } }
namespace Il2CppScheduleOne.Economy { public class Customer { } }
namespace Il2CppScheduleOne.Interaction { public class InteractableObject { } }
namespace Il2CppScheduleOne.Properties { public class Property { } }
namespace Il2CppScheduleOne.ObjectScripts { public class BuildableItem { } }
namespace Il2CppScheduleOne.UI.Items { public class ItemUIManager { } }
namespace Il2CppScheduleOne.Management { public class ManagementClipboard { } }
