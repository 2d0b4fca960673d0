// Stands in for the game's ZRoutedRpc: remote calls by name; on this one machine a call reaches the handlers registered here.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    internal ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    // Only this machine's peer exists: a call to everybody, the server or this peer reaches the handler here.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!ForThisPeer(targetPeerID)) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate handler))
            Call(handler, ZDOMan.GetSessionID(), parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (!ForThisPeer(targetPeerID)) return;
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRPC(ZDOMan.GetSessionID(), methodName, parameters);
    }

    private static bool ForThisPeer(long targetPeerID) => targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID();

    // Calls a handler with the sender and the arguments; a package goes as a fresh copy, read from its start.
    internal static void Call(Delegate handler, long sender, object[] parameters)
    {
        ParameterInfo[] wanted = handler.GetType().GetMethod("Invoke").GetParameters();
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            object arg = parameters[i];
            Type type = i + 1 < wanted.Length ? wanted[i + 1].ParameterType : typeof(object);
            if (arg is ZPackage package) arg = new ZPackage(package.GetArray());
            else if (arg is IConvertible && type != arg.GetType() && typeof(IConvertible).IsAssignableFrom(type)) arg = Convert.ChangeType(arg, type);
            args[i + 1] = arg;
        }
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
