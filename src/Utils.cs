/*
 * Small helpers used by the library: timestamped trace output, exception reporting, a tick-count
 * timeout poll and null-tolerant delegate invocation.
 */
using System;
using System.Threading;

namespace Utils
{
    public static class DebugUtils
    {
        public static void Trace(string message)
        {
            // Every line is prefixed with the local time to the millisecond.
            System.Diagnostics.Trace.WriteLine(String.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, message));
        }
    }

    public static class ExceptionUtils
    {
        public static void ReportProblem(this Exception ex)
        {
            // Traces the exception's full text, which includes its type, message and stack trace.
            DebugUtils.Trace("Problem: " + ex);
        }
    }

    public static class DataUtils
    {
        public enum TriStateBool { Unknown, True, False }
    }

    public static class OsUtils
    {
        // Milliseconds since a former Environment.TickCount, also across its wrap-around
        public static int SysTickCountGetElapsed(int since_tick)
        {
            // The unchecked subtraction wraps, so a start of int.MaxValue - 5 and a current count
            // of int.MinValue + 4 give 10.
            return unchecked(Environment.TickCount - since_tick);
        }
    }

    public static class Waiter
    {
        private const int POLL_INTERVAL_MSECS = 10;

        // Returns whether the condition came true within the timeout
        public static bool WaitForConditionWithTimeout(Func<bool> condition, int timeout_msecs)
        {
            int start_tick = Environment.TickCount;
            // The condition is tested before any wait, so one that is already true returns at
            // once, and a timeout of 0 still tests once.
            while (!condition())
            {
                if (OsUtils.SysTickCountGetElapsed(start_tick) >= timeout_msecs)
                {
                    return false;
                }
                // Polling every 10 ms lets the wait run past the timeout by up to one interval
                // plus the condition's own time.
                Thread.Sleep(POLL_INTERVAL_MSECS);
            }
            return true;
        }

        public static bool WaitForConditionWithTimeout<T>(Func<T, bool> condition, T argument, int timeout_msecs)
        {
            // Binds the argument in a closure and reuses the overload above.
            return WaitForConditionWithTimeout(() => condition(argument), timeout_msecs);
        }
    }

    // Raise events and callbacks without a subscriber check at each call: with no subscriber nothing happens
    public static class EventUtils
    {
        /// <summary>
        /// The delegate arrives as a parameter, so a subscriber removed on another thread between
        /// the check and the call cannot make it null.
        /// </summary>
        public static void SafeInvoke(this Action action)
        {
            if (action != null) action();
        }

        public static void SafeInvoke<T>(this Action<T> action, T argument)
        {
            if (action != null) action(argument);
        }

        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (handler != null) handler(sender, args);
        }
    }
}
