/*
 * Drives the optimization plug-in through a simulated game host and checks each patch from
 * outside: portal pairing, ship-portal ownership, refused object creation, chat commands, the
 * elevator guard and raft full-sync throttling. The static constructor writes the config file and
 * loads the plug-in once, so all tests share its static config entries and Harmony patches. Before
 * each test, the instance constructor restarts the world and moves time far ahead. Time advances
 * only through GameHost.Frame, and the plug-in's log is read by capturing the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimOptimization;
using Xunit;

// Harmony patches are global, and the plug-in is loaded once, as the loader loads it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Shorthand for the only connection type these tests inspect.
    /// </summary>
    private const ZDOExtraData.ConnectionType Portal = ZDOExtraData.ConnectionType.Portal;

    static PluginTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // The file must exist before LoadPlugin, because the config is parsed once when the
        // plug-in is built and Bind only reads what was parsed then; this is how the cooldown
        // becomes 8.
        File.WriteAllText($"BepInEx/config/{OptimizationPlugin.PluginGUID}.cfg", "[2. 大船同步]\nRaftSyncCooldownSeconds = 8\n");
        GameHost.LoadPlugin();
    }

    /// <summary>Each test: a new world, every time window of the patches long past, both switches on.</summary>
    public PluginTests()
    {
        // Switches are reset here because some tests turn them off, and the static entries outlive
        // each test; the cooldown is not reset here, so the raft test restores it itself.
        GameHost.StartGame(isServer: true);
        GameHost.Frame(1000f);
        OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value = true;
        OptimizationPlugin.EnableRaftSyncThrottling.Value = true;
    }

    /// <summary>
    /// Swaps Console.Out for a buffer and restores it in finally, even if the action throws; the
    /// plug-in's log goes to the console, so this returns everything it logged during the action.
    /// </summary>
    private static string Output(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    [Fact]
    public void Start_BindsSettingsFromTheConfigFileAndAppliesEveryPatch()
    {
        // The 8 can only come from the file written in the static constructor.
        Assert.Equal(8f, OptimizationPlugin.RaftSyncCooldownSeconds.Value);
        Assert.True(OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value && OptimizationPlugin.EnableRaftSyncThrottling.Value && OptimizationPlugin.ShowNotification.Value);
        List<string> patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        // Subset, not equality: other patched methods may exist, but each of these seven must be
        // among them.
        Assert.Subset(patched.ToHashSet(), new HashSet<string> { "Game.FindRandomUnconnectedPortal", "Game.SetConnection", "TeleportWorld.UpdatePortalStatus",
            "ZNetScene.CreateObject", "Chat.InputText", "Elevator.FixedUpdate", "ZdoWatchController.RequestAllSync" });
    }

    [Fact]
    public void Portals_PairOnlyWithALiveUnconnectedPortalOfTheSameTag()
    {
        // Tags compare case-sensitively, so "home" and "Home" never pair; "other" stays
        // unconnected.
        ZDO a = GameHost.Place("portal_wood", 0f, 0f, "home"), b = GameHost.Place("portal_wood", 9f, 0f, "home");
        ZDO other = GameHost.Place("portal_wood", 20f, 0f, "Home");
        Game.instance.ConnectPortals();
        Assert.Equal(b.m_uid, a.GetConnectionZDOID(Portal));
        Assert.Equal(a.m_uid, b.GetConnectionZDOID(Portal));
        Assert.True(other.GetConnectionZDOID(Portal).IsNone());

        ZDO dead = GameHost.Place("portal_wood", 30f, 0f, "Home");
        ZDOMan.instance.DestroyZDO(dead);
        var portals = new List<ZDO> { other, dead };
        // With the fix on, the destroyed candidate is skipped, and a destroyed portal gets no
        // partner either, so both searches give null.
        Assert.Null(Game.instance.FindRandomUnconnectedPortal(portals, other, "Home"));
        Assert.Null(Game.instance.FindRandomUnconnectedPortal(portals, dead, "Home"));
        OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value = false;
        // With the fix off, the same search returns the dead ZDO, which shows the patch is what
        // excludes it.
        Assert.Same(dead, Game.instance.FindRandomUnconnectedPortal(portals, other, "Home"));
    }

    [Fact]
    public void SetConnection_RefusesADeadZdo()
    {
        ZDO target = GameHost.Place("portal_wood", 0f, 0f), dead = GameHost.Place("portal_wood", 5f, 0f);
        ZDOMan.instance.DestroyZDO(dead);
        Game.instance.SetConnection(dead, target.m_uid, true);
        Assert.True(dead.GetConnectionZDOID(Portal).IsNone());
    }

    private static TeleportWorld ShipPortal(out ZDO zdo)
    {
        zdo = GameHost.Place("portal_wood", 0f, 0f);
        // The parent id marks the portal as sitting on a ship, and the owner is another peer, 99.
        zdo.Set("MBParentId".GetStableHashCode(), 7);
        zdo.SetOwner(99);
        // One frame lets the scene create the instance that FindInstance returns.
        GameHost.Frame(0.02f);
        return ZNetScene.instance.FindInstance(zdo).AddComponent<TeleportWorld>();
    }

    [Fact]
    public void ShipPortalStatus_ServerTakesOwnershipAndAClientAsksOncePerFiveSeconds()
    {
        ZDO ground = GameHost.Place("portal_wood", 0f, 0f);
        ground.SetOwner(99);
        ShipPortal(out ZDO zdo).UpdatePortalStatus();
        GameHost.Frame(0.02f);
        ZNetScene.instance.FindInstance(ground).AddComponent<TeleportWorld>().UpdatePortalStatus();
        // On the server, only the ship portal is taken over; the ground portal keeps owner 99.
        Assert.Equal(ZDOMan.GetSessionID(), zdo.GetOwner());
        Assert.Equal(99, ground.GetOwner());

        GameHost.StartGame(isServer: false);
        TeleportWorld portal = ShipPortal(out zdo);
        portal.UpdatePortalStatus();
        // On a client, at 4.9 seconds no second request is made, so only one id is recorded.
        GameHost.Frame(4.9f);
        portal.UpdatePortalStatus();
        Assert.Equal(new[] { zdo.m_uid }, ZDOMan.instance.m_requested);
        // At exactly 5.0 seconds a second request goes out, and the client never takes ownership.
        GameHost.Frame(0.1f);
        portal.UpdatePortalStatus();
        Assert.Equal(2, ZDOMan.instance.m_requested.Count);
        Assert.Equal(99, zdo.GetOwner());
    }

    [Fact]
    public void CreateObject_RefusesDeadPrefablessAndUnknownZdosWithOneCountedWarningPer15Seconds()
    {
        ZDO dead = GameHost.Place("woodwall", 0f, 0f);
        ZDOMan.instance.DestroyZDO(dead);
        Assert.Null(ZNetScene.instance.CreateObject(dead));
        GameHost.Place("woodwall", 1f, 0f).SetPrefab(0);
        GameHost.Place("woodwall", 2f, 0f).SetPrefab(-1);
        GameHost.Place("no_such_prefab", 3f, 0f);
        // The two captured warnings come from the 0.02-second frame and the frame that ends at
        // 15.52 seconds. The 14-second frame ends at 14.02, still inside the 15-second window, so
        // it logs nothing. The counts they report are 1 and then 4.
        string log = Output(() =>
        {
            GameHost.Frame(0.02f);
            GameHost.Frame(14f);
            GameHost.Frame(1.5f);
        });
        // The dead ZDO, prefab 0, prefab -1 and an unknown prefab name each leave the ZDO without
        // an instance.
        Assert.All(ZDOMan.instance.GetAllZDOs(), z => Assert.False(z.Created));
        // Splitting on the marker gives one more piece than there are occurrences, so this counts
        // exactly two warnings.
        Assert.Equal(2, log.Split("安全拦截了").Length - 1);
        Assert.Contains("安全拦截了 1 个", log);
        Assert.Contains("安全拦截了 4 个", log);
    }

    [Fact]
    public void Revive_BringsBackGhostsNearThePlayerAndReconnectsPortals()
    {
        ZDO piece = GameHost.Place("woodwall", 3f, 3f), portal = GameHost.Place("portal_wood", 5f, 5f, "home");
        ZDO partner = GameHost.Place("portal_wood", 8f, 5f, "home");
        GameHost.Frame(0.02f);
        // The instances go in two ways: the wall through Unity directly, the portal through the
        // scene; both ZDOs stay referenced afterwards.
        UnityEngine.Object.Destroy(ZNetScene.instance.FindInstance(piece));
        ZNetScene.instance.Destroy(portal);

        GameHost.Type("/revive");
        GameHost.Frame(0.02f);
        Assert.True(ZNetScene.instance.FindInstance(piece) && ZNetScene.instance.FindInstance(portal));
        // Only the portal is force-sent, and it is paired again with its partner of the same tag.
        Assert.Equal(new[] { portal.m_uid }, ZDOMan.instance.m_forceSent);
        Assert.Equal(partner.m_uid, portal.GetConnectionZDOID(Portal));
        // Commands are consumed and never reach the chat.
        Assert.Empty(Chat.instance.m_posted);
    }

    [Fact]
    public void CleanDup_KeepsOneOfEachPrefabOnEachSpot()
    {
        // Seven ZDOs are placed: wall and copy on one spot, three chests on another, a wall half a
        // unit away, and a chest on the wall's spot. Matching prefab and position leaves four: the
        // first wall, one chest, the offset wall and the other chest.
        ZDO wall = GameHost.Place("woodwall", 1f, 1f), copy = GameHost.Place("woodwall", 1f, 1f);
        for (int i = 0; i < 3; i++) GameHost.Place("piece_chest_wood", 2f, 2f);
        GameHost.Place("woodwall", 1.5f, 1f);
        GameHost.Place("piece_chest_wood", 1f, 1f);
        GameHost.Frame(0.02f);
        GameObject copyInstance = ZNetScene.instance.FindInstance(copy);

        GameHost.Type("/cleandup");
        List<ZDO> left = ZDOMan.instance.GetAllZDOs();
        Assert.Equal(4, left.Count);
        Assert.Equal(4, left.Select(z => (z.GetPrefab(), z.GetPosition())).Distinct().Count());
        Assert.Contains(wall, left);
        // The removed copy's instance is destroyed, so Unity's null test makes it false.
        Assert.False(copyInstance);
        Assert.Empty(Chat.instance.m_posted);
    }

    [Fact]
    public void Gc_LogsTheReasonAndTheMemoryBeforeAndAfter()
    {
        string log = Output(() => GameHost.Type("/gc"));
        // The log must name the triggering command and give managed memory before and after in MB.
        Assert.Matches(@"\(聊天指令 \[/gc\] 触发\) 托管内存 [\d.]+ MB -> [\d.]+ MB", log);
        Assert.Empty(Chat.instance.m_posted);
    }

    [Fact]
    public void CleanPortal_RemovesAStackedPortalThroughTheOtherMod()
    {
        GameHost.Place("portal_wood", 0f, 0f);
        GameHost.Place("portal_wood", 0f, 0f);
        GameHost.Place("portal_wood", 6f, 0f);
        GameHost.Type("/cleanportal");
        // Of the three portals, the two stacked at the origin become one; the one at 6 stays.
        Assert.Equal(2, ZDOMan.instance.GetPortals().Count);
        Assert.Empty(Chat.instance.m_posted);
    }

    [Fact]
    public void OtherText_ReachesTheChat()
    {
        // The leading space keeps this from being read as a command, and the text reaches the chat
        // unchanged.
        GameHost.Type(" hello /revive ");
        Assert.Equal(new[] { " hello /revive " }, Chat.instance.m_posted);
    }

    [Fact]
    public void Elevator_NullReferenceIsSwallowedOtherFaultsStillThrow()
    {
        var elevator = new GameObject("lift").AddComponent<OdinArchitect.Elevator>();
        elevator.m_floorHeights.Add(4f);
        // With default state, this call must not throw.
        elevator.FixedUpdate();
        elevator.m_targetFloor = 3;
        // A target floor past the one-entry list raises an out-of-range fault that still
        // propagates.
        Assert.Throws<ArgumentOutOfRangeException>(elevator.FixedUpdate);
    }

    [Fact]
    public void RaftFullSync_EachPeerAnsweredAtMostOncePerCooldown()
    {
        var watcher = ZdoWatcher.ZdoWatchController.instance;
        void Request(params long[] peers) { foreach (long peer in peers) watcher.RequestAllSync(peer, new ZPackage()); }
        try
        {
            // With the cooldown at 8: at 0 seconds peer 1 is answered once; at 7.9 seconds peer 1
            // is refused but peer 2 is answered; at 8.0 seconds peer 1 is answered again.
            Request(1, 1);
            GameHost.Frame(7.9f);
            Request(1, 2);
            GameHost.Frame(0.1f);
            Request(1);
            Assert.Equal(new long[] { 1, 2, 1 }, watcher.m_fullSyncSent);

            // With the cooldown at 2: at 12.9 seconds peer 2 is answered (5.0 seconds after 7.9),
            // and at 13.0 seconds it is refused. With throttling off, both requests are answered.
            OptimizationPlugin.RaftSyncCooldownSeconds.Value = 2f;
            GameHost.Frame(4.9f);
            Request(2);
            GameHost.Frame(0.1f);
            Request(2);
            OptimizationPlugin.EnableRaftSyncThrottling.Value = false;
            Request(2, 2);
            Assert.Equal(new long[] { 1, 2, 1, 2, 2, 2 }, watcher.m_fullSyncSent);
        }
        finally
        {
            // Puts back the file's value because the entry is static and shared with later tests.
            OptimizationPlugin.RaftSyncCooldownSeconds.Value = 8f;
        }
    }
}
