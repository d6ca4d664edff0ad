/*
 * Harmony prefix attached in Awake to ZdoWatchController.RequestAllSync; it remembers when each
 * sender's last request was let through and skips the original for repeats within the cooldown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimOptimization
{
    // 大船全量同步节流
    // 作用：按 Peer 限制大船全量同步请求的响应频率，防止频繁的全量拉取拖垮服务器带宽
    public static class ZdoWatcher_RequestAllSync_Throttle_Patch
    {
        private static readonly Dictionary<long, float> s_lastSyncTimes = new Dictionary<long, float>();

        public static bool Prefix(long sender, object package)
        {
            if (!OptimizationPlugin.EnableRaftSyncThrottling.Value) return true; // 原版放行

            float now = Time.time;
            // Values below 5 act as 5. Example: with a 30 s cooldown, a request 10 s after an
            // accepted one is dropped and the stored time stays unchanged.
            float cooldown = Mathf.Max(5f, OptimizationPlugin.RaftSyncCooldownSeconds.Value);

            if (s_lastSyncTimes.TryGetValue(sender, out float last))
            {
                if (now - last < cooldown)
                {
                    // 冷却时间内的重复请求直接静默丢弃
                    return false;
                }
            }

            s_lastSyncTimes[sender] = now;
            OptimizationPlugin.Log.LogInfo($"[大船同步节流] 响应来自 Peer [{sender}] 的大船全量同步请求（进入 {cooldown:F0}s 冷却保护）。");
            return true;
        }
    }
}
