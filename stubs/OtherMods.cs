// Stand-ins for the other mods loaded beside the plug-in: an elevator mod (OdinArchitect), a ship
// watcher mod (ZdoWatcher) and a portal/raft adapter mod (PotalMapRaftAdapter), with only the members
// the plug-in reaches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace OdinArchitect
{
    public class Elevator : MonoBehaviour
    {
        public Transform m_platform;
        public List<float> m_floorHeights = new List<float>();
        public int m_targetFloor;
        public float m_step = 0.5f;

        /// <summary>Moves the platform one step toward the target floor.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            float target = m_floorHeights[m_targetFloor];
            Vector3 p = m_platform.position;
            p.y += Math.Clamp(target - p.y, -m_step, m_step);
            m_platform.position = p;
        }
    }
}

namespace ZdoWatcher
{
    public class ZdoWatchController
    {
        public static ZdoWatchController instance;
        /// <summary>The peers a full sync was sent to, recorded in place of the network.</summary>
        public readonly List<long> m_fullSyncSent = new List<long>();

        public ZdoWatchController() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestAllSync(long sender, ZPackage package) => m_fullSyncSent.Add(sender);
    }
}

namespace PotalMapRaftAdapter
{
    public static class GeneralPatches
    {
        /// <summary>Destroys every portal standing on the spot of another portal, keeping one.</summary>
        public static void CleanFakePortals(bool showMessage)
        {
            var spots = new HashSet<Vector3>();
            int removed = 0;
            foreach (ZDO portal in ZDOMan.instance.GetPortals())
            {
                if (spots.Add(portal.GetPosition())) continue;
                ZDOMan.instance.DestroyZDO(portal);
                removed++;
            }
            if (showMessage && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"已清理 {removed} 个重叠传送门");
            }
        }
    }
}
