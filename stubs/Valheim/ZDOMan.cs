// Stand-in for Valheim's ZDOMan: the table of every ZDO in the world on this machine. It hands out
// ids under this session's id, destroys ZDOs, and pages through them by prefab for scans
// (GetAllZDOsWithPrefabIterative) the way the game spreads a big scan over several calls.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    // ZDOs handed back per call of GetAllZDOsWithPrefabIterative.
    private const int ScanPage = 400;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    // In creation order, so a paging scan sees a stable order.
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public static long GetSessionID()
    {
        return instance != null ? instance.m_sessionID : 0L;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO(id, prefab, position);
        zdo.SetOwner(m_sessionID);
        Add(zdo);
        return zdo;
    }

    // Puts a ZDO from a world save back into the table (its id kept; owned by this session).
    internal void AddLoaded(ZDO zdo)
    {
        zdo.SetOwner(m_sessionID);
        Add(zdo);
    }

    private void Add(ZDO zdo)
    {
        m_objects.Add(zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true;
        m_objects.Remove(zdo);
    }

    // Adds the ZDOs of a prefab from index on, one page per call; true once the scan has reached
    // the end (index then starts over at 0 for the next scan).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index < 0) index = 0;
        int end = Mathf.Min(index + ScanPage, m_objects.Count);
        for (int i = index; i < end; i++)
        {
            if (m_objects[i].GetPrefab() == hash) zdos.Add(m_objects[i]);
        }
        index = end;
        if (index >= m_objects.Count)
        {
            index = 0;
            return true;
        }
        return false;
    }

    internal List<ZDO> All()
    {
        return new List<ZDO>(m_objects);
    }
}
