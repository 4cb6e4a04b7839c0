namespace S2_AR.WoodKit;

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using UnityEngine;

/// <summary>Where loaded model prototypes are kept: never drawn, never hit, kept across scenes.</summary>
internal static class Models {
    private static Transform _root;

    /// <summary>An inactive holder; copies taken from under it are switched on by whoever takes them.</summary>
    public static Transform Root {
        get {
            if (_root == null) {
                var g = new GameObject(Host.Prefix + "Models");
                g.SetActive(false);
                Object.DontDestroyOnLoad(g);
                g.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _root = g.transform;
            }
            return _root;
        }
    }
}

/// <summary>Co-op facts shared by the mods.</summary>
internal static class Shared {
    /// <summary>The lobby's id, 0 when not in one.</summary>
    public static ulong LobbyId() {
        var l = Singleton<Lobby>.Instance;
        return l != null && l.IsInLobby ? l.LobbyID : 0UL;
    }
}
