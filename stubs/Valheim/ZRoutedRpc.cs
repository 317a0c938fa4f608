// Stand-in for Valheim's ZRoutedRpc (RPCs routed by peer uid through the server) and the shared
// RPC handler plumbing ZNetView uses too. On this machine a call to this machine, to the server
// (this machine) or to everybody runs the registered handler at once, with this session's uid as
// the sender; a ZPackage argument arrives as a fresh copy read from the start. Calls to a stand-in
// remote peer land in StandInSent (no code of theirs runs here); InvokeAsPeer delivers a call as
// if such a peer had sent it.
using System;
using System.Collections.Generic;
using UnityEngine;

// One registered handler; converts the sent arguments to the handler's parameter types.
public abstract class ZRpcMethod
{
    public abstract void Invoke(long sender, object[] args);

    protected static T Arg<T>(object[] args, int i)
    {
        object o = args != null && i < args.Length ? args[i] : null;
        if (o is ZPackage pkg) o = pkg.Copy();
        if (o == null) return default(T);
        if (o is T t) return t;
        return (T)Convert.ChangeType(o, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    // Runs a handler like the game's RPC dispatch: a failing handler is logged, the caller goes on.
    public static void Run(string name, ZRpcMethod m, long sender, object[] args)
    {
        try
        {
            m.Invoke(sender, args);
        }
        catch (Exception e)
        {
            Debug.LogError("RPC " + name + " from " + sender + " failed: " + e);
        }
    }
}

public class ZRpcMethod<T> : ZRpcMethod
{
    private readonly Action<long, T> m_action;
    public ZRpcMethod(Action<long, T> a) { m_action = a; }
    public override void Invoke(long sender, object[] args) { m_action(sender, Arg<T>(args, 0)); }
}

// A call that left this machine for a stand-in remote peer.
public class StandInRpcCall
{
    public long Target;
    public string Method;
    public object[] Args;
    public override string ToString() { return Method + " -> " + Target + " (" + (Args != null ? Args.Length : 0) + " arg(s))"; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    private readonly Dictionary<int, ZRpcMethod> m_functions = new Dictionary<int, ZRpcMethod>();

    // Stand-in only: calls sent to remote peers, oldest first (the newest 500 are kept).
    public readonly List<StandInRpcCall> StandInSent = new List<StandInRpcCall>();

    public void Register<T>(string name, Action<long, T> f) { Add(name, new ZRpcMethod<T>(f)); }

    private void Add(string name, ZRpcMethod m)
    {
        int h = name.GetStableHashCode();
        m_functions[h] = m;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID == Everybody)
        {
            if (ZNet.instance != null)
                foreach (ZNetPeer p in ZNet.instance.GetPeers()) Send(p.m_uid, methodName, parameters);
            Deliver(self, methodName, parameters);
            return;
        }
        if (targetPeerID == self)
        {
            Deliver(self, methodName, parameters);
            return;
        }
        if (ZNet.instance != null && ZNet.instance.GetPeer(targetPeerID) != null)
        {
            Send(targetPeerID, methodName, parameters);
            return;
        }
        Debug.LogWarning("ZRoutedRpc: " + methodName + " for unknown peer " + targetPeerID + " dropped");
    }

    // Stand-in only: the call arrives here as if the remote peer senderUid had sent it.
    public void InvokeAsPeer(long senderUid, string methodName, params object[] parameters)
    {
        Deliver(senderUid, methodName, parameters);
    }

    private void Send(long target, string methodName, object[] parameters)
    {
        object[] copy = parameters != null ? (object[])parameters.Clone() : new object[0];
        for (int i = 0; i < copy.Length; i++)
            if (copy[i] is ZPackage pkg) copy[i] = pkg.Copy();
        StandInSent.Add(new StandInRpcCall { Target = target, Method = methodName, Args = copy });
        if (StandInSent.Count > 500) StandInSent.RemoveAt(0);
    }

    private void Deliver(long sender, string methodName, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out ZRpcMethod m)) return;  // nobody listens here
        ZRpcMethod.Run(methodName, m, sender, parameters);
    }
}
