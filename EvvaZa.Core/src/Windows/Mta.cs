using System.Runtime.ExceptionServices;

namespace EvvaZa.Core.Windows;

/// <summary>
/// Core Audio objects belong in the multithreaded apartment. Calls from an STA thread (the UI)
/// run on a short-lived MTA thread; any other caller runs inline, so calls nest.
/// Exceptions reach the caller.
/// </summary>
public static class Mta
{
    public static void Run(Action action) => Run<object?>(() => { action(); return null; });

    public static T Run<T>(Func<T> func)
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) return func();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        // A new thread is in the MTA unless told otherwise.
        var thread = new Thread(() =>
        {
            try { result = func(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        });
        thread.Start();
        thread.Join();
        error?.Throw();
        return result;
    }
}
