// The host: does the BepInEx loader's part (adds the plug-in to a GameObject, so the engine calls its
// Awake) and the game's part (its managers, a local player, the frames and the chat box) on the
// stand-ins in stubs/.
using UnityEngine;
using ValheimOptimization;

public static class GameHost
{
    public static readonly string[] Prefabs = { "portal_wood", "piece_chest_wood", "woodwall" };

    /// <summary>The loader's part: as BepInEx's chainloader adds each plug-in.</summary>
    public static OptimizationPlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<OptimizationPlugin>();

    /// <summary>The game's part: a new, empty world with its managers, the other mods and the local player at the origin.</summary>
    public static void StartGame(bool isServer)
    {
        new ZDOMan(isServer ? 1 : 2);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().m_isServer = isServer;
        ZNetScene scene = main.AddComponent<ZNetScene>();
        foreach (string name in Prefabs) scene.m_prefabs.Add(new GameObject(name));
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Game>();
        main.AddComponent<Chat>();
        new ZdoWatcher.ZdoWatchController();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }

    /// <summary>Places an object of a known prefab; the next frame makes its instance.</summary>
    public static ZDO Place(string prefab, float x, float z, string tag = null)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
        if (tag != null) zdo.Set(ZDOVars.s_tag, tag);
        return zdo;
    }

    /// <summary>One frame of the engine: the clock moves on and the scene makes missing instances.</summary>
    public static void Frame(float seconds)
    {
        Time.time += seconds;
        ZNetScene.instance.Update();
    }

    /// <summary>A line typed into the chat box and sent.</summary>
    public static void Type(string line)
    {
        Chat.instance.m_input.text = line;
        Chat.instance.InputText();
    }
}
