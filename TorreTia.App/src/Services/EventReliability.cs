/*
 * Raises a delegate by calling each subscriber in its invocation list one by one, each inside its
 * own try/catch. A subscriber that throws is logged under the given source and the rest still run.
 * Exceptions never reach the caller. The four overloads differ only in how many arguments they
 * pass, and a null handler does nothing.
 */
using System;

namespace TorreTia.App.Services;

/// <summary>
/// Raises an event one subscriber at a time, so a subscriber that throws is logged under the given
/// source and the others still run.
/// </summary>
public static class EventReliability
{
    public static void Raise(Action? handler, string source)
    {
        if (handler is null) return;
        // GetInvocationList takes a snapshot, so subscribers added or removed during the loop
        // don't change who is called this time.
        foreach (Action subscriber in handler.GetInvocationList())
        {
            // A plain multicast call would stop at the first exception and skip the later
            // subscribers. Calling them one by one avoids that.
            try { subscriber(); }
            catch (Exception ex) { ErrorLogService.Write(source, ex); }
        }
    }

    public static void Raise<T>(Action<T>? handler, T arg, string source)
    {
        if (handler is null) return;
        foreach (Action<T> subscriber in handler.GetInvocationList())
        {
            try { subscriber(arg); }
            catch (Exception ex) { ErrorLogService.Write(source, ex); }
        }
    }

    public static void Raise<T1, T2>(Action<T1, T2>? handler, T1 arg1, T2 arg2, string source)
    {
        if (handler is null) return;
        foreach (Action<T1, T2> subscriber in handler.GetInvocationList())
        {
            try { subscriber(arg1, arg2); }
            catch (Exception ex) { ErrorLogService.Write(source, ex); }
        }
    }

    public static void Raise<T1, T2, T3>(Action<T1, T2, T3>? handler, T1 arg1, T2 arg2, T3 arg3, string source)
    {
        if (handler is null) return;
        foreach (Action<T1, T2, T3> subscriber in handler.GetInvocationList())
        {
            try { subscriber(arg1, arg2, arg3); }
            catch (Exception ex) { ErrorLogService.Write(source, ex); }
        }
    }
}
