/*
 * BepInEx plugin that binds its settings and patches the game's portal pairing, portal
 * connections, object creation and chat input, and it also patches two other mods when their types
 * can be found by name. The patches read the static ConfigEntry values on every call instead of
 * caching them. Commands typed in chat run one of the on-demand routines: removing stacked
 * duplicate ZDOs near the player, a memory clean, ghost-object healing, or another mod's portal
 * cleaner invoked by reflection. GhostObjectHealer's parent-id hashes are shared with the portal
 * postfix, which uses them to pick out portals mounted on ships or swivels.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using UnityEngine;

namespace ValheimOptimization
{
    // 插件入口：绑定配置并应用全部补丁
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class OptimizationPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "valheim.extreme.optimizer";
        public const string PluginName = "Valheim Extreme Optimizer";
        public const string PluginVersion = "1.0.0";

        public static BepInEx.Logging.ManualLogSource Log;
        public static ConfigEntry<bool> FixPortalDesyncAndZeroZeroLoop;
        public static ConfigEntry<bool> EnableRaftSyncThrottling;
        public static ConfigEntry<float> RaftSyncCooldownSeconds;
        public static ConfigEntry<bool> ShowNotification;

        private void Awake()
        {
            Log = Logger;
            FixPortalDesyncAndZeroZeroLoop = Config.Bind("1. 传送门", "FixPortalDesyncAndZeroZeroLoop", true, "传送门只与同标签、存活且未连接的传送门配对，拒绝已失效 ZDO 的连接，修复船载传送门断链");
            EnableRaftSyncThrottling = Config.Bind("2. 大船同步", "EnableRaftSyncThrottling", true, "按 Peer 限制大船全量同步请求的响应频率");
            // Read through Mathf.Max in the throttle prefix, so any value below 5 behaves as 5.
            RaftSyncCooldownSeconds = Config.Bind("2. 大船同步", "RaftSyncCooldownSeconds", 30f, "同一 Peer 两次全量同步之间的冷却秒数（最少 5 秒）");
            ShowNotification = Config.Bind("3. 通知", "ShowNotification", true, "清理与自愈完成后在屏幕中央提示玩家");

            // The Harmony id reuses the plugin GUID. PatchAll applies every attributed patch class
            // here: Game, TeleportWorld, ZNetScene and Chat. The elevator and ZdoWatcher classes
            // have no attributes, so they are attached by hand below.
            Harmony harmony = new Harmony(PluginGUID);
            harmony.PatchAll();

            // 其他模组按名称查找，未安装则跳过对应补丁
            Type elevator = AccessTools.TypeByName("OdinArchitect.Elevator");
            if (elevator != null)
            {
                // A finalizer runs after every FixedUpdate call, even when the call throws, which
                // lets it turn the exception into a normal return.
                harmony.Patch(AccessTools.Method(elevator, "FixedUpdate"),
                    finalizer: new HarmonyMethod(typeof(OdinArchitect_Elevator_Patch), nameof(OdinArchitect_Elevator_Patch.Finalizer)));
            }
            Type watcher = AccessTools.TypeByName("ZdoWatcher.ZdoWatchController");
            if (watcher != null)
            {
                // The Type array picks the (long, ZPackage) overload, and the prefix's bool return
                // decides on each call whether the original runs.
                harmony.Patch(AccessTools.Method(watcher, "RequestAllSync", new Type[] { typeof(long), typeof(ZPackage) }),
                    prefix: new HarmonyMethod(typeof(ZdoWatcher_RequestAllSync_Throttle_Patch), nameof(ZdoWatcher_RequestAllSync_Throttle_Patch.Prefix)));
            }
            Log.LogInfo($"[系统优化] {PluginName} {PluginVersion} 已加载，补丁全部应用（电梯模组: {(elevator != null ? "已接管" : "未安装")}，大船同步模组: {(watcher != null ? "已接管" : "未安装")}）。");
        }

        /// <summary>Unloads unused assets and runs a full garbage collection.</summary>
        public static void TriggerDeepClean(string reason)
        {
            // The first reading does not force a collection. The second passes true, which lets
            // the runtime collect before measuring, so the pair brackets the whole clean.
            long before = GC.GetTotalMemory(false);
            Resources.UnloadUnusedAssets();
            GC.Collect();
            // Blocks until finalizers queued by the collection have run, so objects they release
            // can be reclaimed by the collection inside the second reading.
            GC.WaitForPendingFinalizers();
            long after = GC.GetTotalMemory(true);
            // 1048576 bytes is one MiB, so 52428800 bytes prints as 50.0 MB.
            string memory = $"托管内存 {before / 1048576f:F1} MB -> {after / 1048576f:F1} MB";
            Log.LogInfo($"[系统优化-深度清理] ({reason}) {memory}");
            // The message is skipped without a local player, but the log line above is still
            // written.
            if (ShowNotification.Value && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#00FFCC>【深度清理】{memory}</color>");
            }
        }
    }

    // 安全且幂等的传送门/床只保留网络层幽灵断链自愈（消除空转与死面板）
    // 且绝不拦截 RPC，杜绝目标跳转跨服网络消息双向互丢导致的 ZDOID.None 断链。
    [HarmonyPatch(typeof(Game))]
    internal static class Portal_SafeConnection_Patch
    {
        /// <summary>
        /// This field is static and shared by every TeleportWorld, so a client sends at most one
        /// RequestZDO per 5 seconds across all of its unconnected mounted portals, not one per
        /// portal.
        /// </summary>
        private static float s_lastClientSyncRequestTime;

        [HarmonyPatch("FindRandomUnconnectedPortal")]
        [HarmonyPrefix]
        private static bool FindRandomUnconnectedPortal_Prefix(List<ZDO> portals, ZDO skip, string tag, ref ZDO __result)
        {
            if (!OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value) return true;

            // When the requesting portal is missing or has a none id, no partner is returned.
            if (skip == null || skip.m_uid.IsNone())
            {
                __result = null;
                return false;
            }

            // Example: with A (tag "x", unconnected), B (tag "x", connected), D (tag "y") and skip
            // = E with tag "x", only A survives the filter and is returned.
            List<ZDO> validUnconnected = new List<ZDO>();
            for (int i = 0; i < portals.Count; i++)
            {
                ZDO p = portals[i];
                if (p == null || p == skip) continue;
                if (p.m_uid.IsNone()) continue; // 拦截幽灵指针: ZDO 指针已被销毁（彻底脱机）

                // Compared with ordinal ==, so case and spaces must match exactly, and a portal
                // with no tag reads as empty and matches only an empty tag.
                string ptag = p.GetString(ZDOVars.s_tag, string.Empty);
                if (ptag == tag)
                {
                    // 本地筛选未被连接的传送门，不广播同步消息
                    ZDOID connId = p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    if (connId.IsNone())
                    {
                        validUnconnected.Add(p);
                    }
                }
            }

            if (validUnconnected.Count > 0)
            {
                // The integer Random.Range excludes its upper bound, so the index runs from 0 to
                // Count-1.
                __result = validUnconnected[UnityEngine.Random.Range(0, validUnconnected.Count)];
                return false;
            }
            
            __result = null;
            return false;
        }

        // 仅拦截对已失效 ZDO 的连接赋值，其余连接设置照常放行。
        [HarmonyPatch("SetConnection", new Type[] { typeof(ZDO), typeof(ZDOID), typeof(bool) })]
        [HarmonyPrefix]
        private static bool SetConnection_Prefix(ZDO zdo, ZDOID target, bool sync)
        {
            // 绝不拦截原版链接 RPC，彻底杜绝目标跳转浮空死面板的 ZDOID.None 断链！
            if (!OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value) return true;

            if (zdo == null || zdo.m_uid.IsNone()) return false; // 仅拦截已死亡 ZDO 赋值，拒绝空转
            // Only the source zdo is checked; every target, ZDOID.None included, is passed through
            // to the original.
            return true;
        }

        // 挂载在船体/旋转件上的传送门：服务端接管其所有权；
        // 客户端在传送门未连接时限频（5 秒）向服务端重新请求该 ZDO 数据。
        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortalStatus")]
        [HarmonyPostfix]
        private static void TeleportWorld_UpdatePortalStatus_Postfix(TeleportWorld __instance)
        {
            if (!OptimizationPlugin.FixPortalDesyncAndZeroZeroLoop.Value) return;
            if (__instance == null) return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null || zdo.m_uid.IsNone()) return;

            // A value of 0 from either key is treated as no parent, so only portals carrying a
            // nonzero id go on.
            int mbParentId = zdo.GetInt(GhostObjectHealer.MbParentIdHash, 0);
            int swivelParentId = zdo.GetInt(GhostObjectHealer.SwivelParentIdHash, 0);
            
            // 仅处理挂载在船体或旋转件上的传送门
            if (mbParentId == 0 && swivelParentId == 0) return;

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Ownership is reassigned to the server's session id on every call, not just once.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            else
            {
                // 客户端：主动从服务端重新拉取 ZDO 数据，不执行 zdo.Reset() 或 SetLocalID()
                if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() && Time.time - s_lastClientSyncRequestTime >= 5f)
                {
                    s_lastClientSyncRequestTime = Time.time;
                    if (ZDOMan.instance != null)
                    {
                        ZDOMan.instance.RequestZDO(zdo.m_uid);
                    }
                }
            }
        }
    }

    // 拦截实例化空壳与无预制件的失效 ZDO，防止刷屏
    [HarmonyPatch(typeof(ZNetScene))]
    internal static class ZNetScene_InvalidZdoGuard_Patch
    {
        /// <summary>
        /// Starts at 0, so during the first 15 seconds of Time.time blocked requests are counted
        /// but not logged.
        /// </summary>
        private static float s_lastSuppressedTime;
        private static int s_suppressedInvalidCount;

        [HarmonyPatch("CreateObject")]
        [HarmonyPrefix]
        private static bool CreateObject_Prefix(ZDO zdo, ref GameObject __result)
        {
            // Setting __result to null and returning false skips ZNetScene's own creation, so the
            // caller gets no GameObject.
            if (zdo == null || zdo.m_uid.IsNone())
            {
                __result = null;
                return false;
            }

            int prefabHash = zdo.GetPrefab();
            // Both 0 and -1 are treated as no prefab.
            if (prefabHash == 0 || prefabHash == -1)
            {
                s_suppressedInvalidCount++;
                float now = Time.time;
                // Logs at most once per 15 seconds. The count covers every request blocked since
                // the last log, including this one. After a quiet spell the first one is logged at
                // once as 1, and the rest of its burst go into the next line.
                if (now - s_lastSuppressedTime >= 15f)
                {
                    OptimizationPlugin.Log.LogWarning($"[系统优化-ZDO保护] 安全拦截了 {s_suppressedInvalidCount} 个无预制件的空壳 ZDO 创建请求（防止刷屏与崩溃）。");
                    s_lastSuppressedTime = now;
                    s_suppressedInvalidCount = 0;
                }
                __result = null;
                return false;
            }

            // A prefab hash the scene does not know is also refused, but unlike the 0/-1 case it
            // is neither counted nor logged.
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefabHash) == null)
            {
                __result = null;
                return false;
            }

            return true;
        }
    }

    // 幽灵脱网建筑自愈系统：清理本地实例表中已销毁的残余条目，并将附近假死的 ZDO 标记为未创建，以便重建实体。
    internal static class GhostObjectHealer
    {
        /// <summary>
        /// Stable string hashes used as ZDO int keys; the portal postfix reads the same keys to
        /// find mounted portals.
        /// </summary>
        internal static readonly int MbParentIdHash = "MBParentId".GetStableHashCode();
        internal static readonly int SwivelParentIdHash = "SwivelParentId".GetStableHashCode();

        /// <summary>
        /// Returns how many ZDOs had Created set back to false across both passes, or 0 when the
        /// player or any manager is missing. An exception ends the work, is logged as a warning,
        /// and the count reached so far is still returned.
        /// </summary>
        public static int ResurrectGhostObjects(string triggerReason)
        {
            if (Player.m_localPlayer == null || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return 0;
            }

            int count = 0;
            try
            {
                // 1. 清理本地实例表中实例已销毁的残余条目
                FieldInfo instancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
                // m_instances is private, so it is read by reflection as a non-generic
                // IDictionary; if the field is missing or not a dictionary, this pass is skipped.
                if (instancesField?.GetValue(ZNetScene.instance) is IDictionary instances)
                {
                    // Keys are gathered first and removed after the loop, because changing a
                    // dictionary while enumerating it invalidates the enumerator.
                    var toRemove = new List<object>();
                    foreach (DictionaryEntry dictEntry in instances)
                    {
                        // A destroyed Unity object is not a null reference but is false through
                        // its bool operator, so both checks are needed.
                        bool isDead = dictEntry.Value == null || (dictEntry.Value is UnityEngine.Object uo && !uo);
                        // Every dead entry keyed by a ZDO is removed, but only persistent ZDOs
                        // with a known prefab that were marked Created are reset and counted.
                        if (isDead && dictEntry.Key is ZDO z)
                        {
                            toRemove.Add(z);
                            if (!z.m_uid.IsNone() && z.Persistent)
                            {
                                int prefab = z.GetPrefab();
                                if (prefab != 0 && prefab != -1 && ZNetScene.instance.GetPrefab(prefab) != null)
                                {
                                    if (z.Created)
                                    {
                                        z.Created = false;
                                        count++;
                                    }
                                }
                            }
                        }
                    }
                    for (int i = 0; i < toRemove.Count; i++)
                    {
                        instances.Remove(toRemove[i]);
                    }
                }

                // 2. 获取玩家所在区域附近的 ZDO
                Vector3 playerPos = Player.m_localPlayer.transform.position;
                Vector2s sector = ZoneSystem.GetZone(playerPos);
                List<ZDO> nearbyZdos = new List<ZDO>();
                // Fills nearbyZdos with the sector objects around the player's current zone.
                ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(1, 0, false), nearbyZdos, null);

                for (int i = 0; i < nearbyZdos.Count; i++)
                {
                    ZDO zdo = nearbyZdos[i];
                    if (zdo == null || zdo.m_uid.IsNone() || !zdo.IsValid()) continue;
                    if (!zdo.Persistent) continue;

                    int prefabHash = zdo.GetPrefab();
                    if (prefabHash == 0 || prefabHash == -1) continue;
                    if (ZNetScene.instance.GetPrefab(prefabHash) == null) continue; // 非游戏物品（跳过）

                    float dist = Vector3.Distance(zdo.GetPosition(), playerPos);

                    // 拒绝在远处无父级依赖的建筑被错误恢复
                    int mbParentId = zdo.GetInt(MbParentIdHash, 0);
                    int swivelParentId = zdo.GetInt(SwivelParentIdHash, 0);
                    // Example: a wall 200 m away with no parent ids is skipped, while the same
                    // wall with MBParentId set is checked at any distance.
                    if (dist > 150f && mbParentId == 0 && swivelParentId == 0)
                    {
                        continue;
                    }

                    // 如果 ZDO 处于假死状态（Created=true 但对应实例已销毁）
                    if (zdo.Created && ZNetScene.instance.FindInstance(zdo) == null)
                    {
                        zdo.Created = false;
                        count++;

                        // 已连接的传送门或传送门预制件：强制重新发送该 ZDO 的同步数据
                        if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None ||
                            prefabHash == "portal_wood".GetStableHashCode() ||
                            prefabHash == "portal_stone".GetStableHashCode())
                        {
                            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                        }
                    }
                }

                if (count > 0)
                {
                    OptimizationPlugin.Log.LogInfo($"[系统优化-幽灵自愈] ({triggerReason}) 已安全唤醒 {count} 个假死失联的建筑/部件(床/传送门)，下一帧自动重塑实体！");
                    if (OptimizationPlugin.ShowNotification.Value && Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#00FFCC>【系统自愈】已唤醒重现 {count} 个消失的床/传送门！</color>");
                    }
                    // Portal pairing is rerun only when at least one object was reset.
                    if (Game.instance != null)
                    {
                        Game.instance.ConnectPortals();
                    }
                }
            }
            catch (Exception ex)
            {
                OptimizationPlugin.Log.LogWarning($"[系统优化-幽灵自愈] 执行时跳过: {ex.Message}");
            }

            return count;
        }
    }

    // 重叠物件清理：同一位置堆叠的同名建筑/宝箱只保留一个，其余经 ZDOMan 销毁（实例随之移除）。
    internal static class StackedObjectCleaner
    {
        /// <summary>
        /// Returns how many stacked copies near the player were destroyed, or 0 when the player or
        /// any manager is missing.
        /// </summary>
        public static int CleanAllStackedDuplicates(bool notifyPlayer)
        {
            // Needs the player for position and notification and all three managers for the sector
            // search, prefab check and destroy.
            if (Player.m_localPlayer == null || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return 0;
            }

            List<ZDO> nearbyZdos = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Player.m_localPlayer.transform.position), new SimulationDistance(1, 0, false), nearbyZdos, null);
            // The key is the exact prefab hash plus the exact position, since Vector3.Equals
            // inside the tuple compares components exactly, so copies offset by any small amount
            // are not duplicates. Example: three chests of one prefab at (10,0,5) keep the first
            // one found and destroy two, so removed is 2; which copy survives follows
            // FindSectorObjects' order.
            var spots = new HashSet<(int, Vector3)>();
            int removed = 0;
            for (int i = 0; i < nearbyZdos.Count; i++)
            {
                ZDO zdo = nearbyZdos[i];
                if (zdo == null || zdo.m_uid.IsNone() || !zdo.IsValid() || !zdo.Persistent) continue;
                int prefabHash = zdo.GetPrefab();
                if (prefabHash == 0 || prefabHash == -1 || ZNetScene.instance.GetPrefab(prefabHash) == null) continue;

                // 同预制件、同位置的第一个保留，其余为重叠副本
                if (!spots.Add((prefabHash, zdo.GetPosition())))
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
            }

            // Logged even when nothing was removed, so a run with no duplicates still writes a
            // line showing 0.
            OptimizationPlugin.Log.LogInfo($"[系统优化-重叠清理] 已清理 {removed} 个重叠堆叠的重复建筑/宝箱。");
            if (notifyPlayer && OptimizationPlugin.ShowNotification.Value)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#00FFCC>【重叠清理】已清理 {removed} 个重叠的建筑/宝箱！</color>");
            }
            return removed;
        }
    }

    [HarmonyPatch(typeof(Chat), "InputText")]
    internal static class Chat_InputText_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(Chat __instance)
        {
            if (__instance == null || __instance.m_input == null) return true;
            // Trimmed and compared case-insensitively, so " /GC " matches "/gc".
            string txt = __instance.m_input.text.Trim();
            if (string.IsNullOrEmpty(txt)) return true;

            if (string.Equals(txt, "/cleandup", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/cleandupes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/cleanpieces", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/cleanchests", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/清理重叠", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/清理建筑", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/清理部件", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/cleandup", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/cleandupes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/清理宝箱", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/清理箱子", StringComparison.OrdinalIgnoreCase))
            {
                // Each recognised command clears the input box before it runs its routine.
                __instance.m_input.text = string.Empty;
                StackedObjectCleaner.CleanAllStackedDuplicates(true);
                return false;
            }

            if (string.Equals(txt, "/cleanmem", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/gc", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/优化", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/clean", StringComparison.OrdinalIgnoreCase))
            {
                __instance.m_input.text = string.Empty;
                OptimizationPlugin.TriggerDeepClean("聊天指令 [" + txt + "] 触发");
                return false;
            }

            if (string.Equals(txt, "/revive", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/找回", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/fixpiece", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/fixpieces", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/fixportal", StringComparison.OrdinalIgnoreCase))
            {
                __instance.m_input.text = string.Empty;
                GhostObjectHealer.ResurrectGhostObjects("聊天指令 [" + txt + "] 唤醒");
                return false;
            }

            if (string.Equals(txt, "/cleanportal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "cleanportal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/cleanportals", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/重叠门", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(txt, "/清理传送门", StringComparison.OrdinalIgnoreCase))
            {
                __instance.m_input.text = string.Empty;
                try
                {
                    // Resolved by name on each use. If the type exists but has no (bool) overload,
                    // mi is null and nothing happens; any exception, including one thrown by the
                    // invoked method, is caught and discarded with no message.
                    Type type = AccessTools.TypeByName("PotalMapRaftAdapter.GeneralPatches");
                    if (type != null)
                    {
                        MethodInfo mi = AccessTools.Method(type, "CleanFakePortals", new Type[] { typeof(bool) });
                        mi?.Invoke(null, new object[] { true });
                    }
                    else if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "未检测到重叠门清理模块");
                    }
                }
                catch
                {
                }
                return false;
            }

            return true;
        }
    }
}
