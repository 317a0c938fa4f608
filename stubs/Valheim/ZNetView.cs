// Stand-in for Valheim's ZNetView: ties a GameObject to its ZDO. When the object comes alive in a
// world it takes the ZDO ZNetScene hands it (a loaded object) or creates a new one owned by this
// session, with the prefab hash of its name (without "(Clone)"). Prefabs, which sit under an
// inactive container, and placement ghosts get none. RPCs: InvokeRPC goes to the owner, which on
// this machine runs the handler at once with this session as the sender.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;

    private ZDO m_zdo;
    // Instance id of the view that ran Init (0: not yet). Instantiate copies the fields of a live
    // view into its clone; the clone's id differs, so it starts over with a ZDO of its own.
    private int m_initId;
    private Dictionary<int, ZRpcMethod> m_functions = new Dictionary<int, ZRpcMethod>();

    // Set by ZNetScene while it instantiates the object of an existing ZDO.
    internal static ZDO s_bindZdo;
    // Set by Player while it instantiates a placement ghost: no ZDO for that.
    internal static bool s_noZdo;

    private void Awake()
    {
        Init();
    }

    // Awake of another component on this object may ask for the ZDO before this Awake has run.
    private void Init()
    {
        if (m_initId == GetInstanceID() || !gameObject.activeInHierarchy) return;
        if (m_initId != 0)
        {
            m_zdo = null;
            m_functions = new Dictionary<int, ZRpcMethod>();
        }
        m_initId = GetInstanceID();
        if (s_noZdo) return;
        if (s_bindZdo != null)
        {
            m_zdo = s_bindZdo;
            s_bindZdo = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.m_persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    // "TarLiquid(Clone)" is an instance of the prefab "TarLiquid".
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    public ZDO GetZDO()
    {
        Init();
        return m_zdo;
    }

    // The ZDO without any check (stand-in: for OnDestroy code, after this view may be gone).
    internal ZDO StandInLastZdo { get { return m_zdo; } }

    public bool IsValid()
    {
        Init();
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
        m_zdo = null;
    }

    public void Register<T>(string name, Action<long, T> f) { Add(name, new ZRpcMethod<T>(f)); }

    private void Add(string name, ZRpcMethod m)
    {
        m_functions[name.GetStableHashCode()] = m;
    }

    // To the object's owner. Owned here (or by nobody yet): the handler runs now. Owned by a
    // stand-in remote peer: the call is handed to ZRoutedRpc's record of calls sent away.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            Debug.LogWarning("ZNetView.InvokeRPC " + method + " on " + name + ": no ZDO, call dropped");
            return;
        }
        long owner = m_zdo.GetOwner();
        long self = ZDOMan.GetSessionID();
        if (owner == 0 || owner == self)
        {
            if (m_functions.TryGetValue(method.GetStableHashCode(), out ZRpcMethod m))
                ZRpcMethod.Run(method, m, self, parameters);
            return;
        }
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(owner, method, parameters);
    }

    // Stand-in only: the call arrives as if the remote peer senderUid had sent it to this object.
    public void StandInInvokeAsPeer(long senderUid, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out ZRpcMethod m))
            ZRpcMethod.Run(method, m, senderUid, parameters);
    }
}
