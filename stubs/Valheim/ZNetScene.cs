// Stand-in for Valheim's ZNetScene: the prefab table (m_prefabs, and m_namedPrefabs by the stable
// hash of each name, filled in Awake, which mods patch to add their own prefabs) and the live
// network objects by ZDO. It creates the object of a loaded ZDO from its prefab, destroys an
// object together with its ZDO, and keeps each owned object's ZDO position up to date.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        foreach (GameObject p in m_prefabs)
        {
            if (p == null) continue;
            m_namedPrefabs[p.name.GetStableHashCode()] = p;
        }
        foreach (GameObject p in m_nonNetViewPrefabs)
        {
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject p) && p != null ? p : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) m_instances.Remove(zdo);
    }

    // The object and its ZDO go; only the owner may do this (the request of anyone else is ignored).
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDO zdo = nv.GetZDO();
            if (!zdo.IsOwner() && zdo.HasOwner())
            {
                Debug.LogWarning("ZNetScene.Destroy: " + go.name + " is not owned here, not destroyed");
                return;
            }
            nv.ResetZDO();
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // The object of a ZDO that exists without one (a loaded world): its prefab at its place.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_bindZdo = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_bindZdo = null;
        }
    }

    // Owned objects carry their place into their ZDO (what the game's transform sync does).
    private void LateUpdate()
    {
        foreach (var kv in m_instances)
        {
            ZNetView v = kv.Value;
            if (v == null || !kv.Key.IsOwner()) continue;
            kv.Key.SetPosition(v.transform.position);
            kv.Key.SetRotation(v.transform.rotation);
        }
    }
}
