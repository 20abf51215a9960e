/*
 * Keeps named values in AsyncLocal slots, so each value follows the async flow that set it. Later
 * awaits, and tasks started after the set, see the value. A change made inside a child flow is not
 * seen by its parent.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Mivatix
{
    /// <summary>
    /// https://github.com/dotnet/runtime/issues/28841
    /// </summary>
    public static class CallContext
    {
        /// <summary>
        /// Holds one slot per name, created on the first set and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AsyncLocal<object>> state
            = new ConcurrentDictionary<string, AsyncLocal<object>>();

        public static void LogicalSetData(string name, object data) =>
            state.GetOrAdd(name, _ => new AsyncLocal<object>()).Value = data;

        /// <summary>
        /// Reading a name that was never set returns null and creates no slot.
        /// </summary>
        public static object LogicalGetData(string name) =>
            state.TryGetValue(name, out var data) ? data.Value : null;
    }

    public static class CallContext<T>
    {
        /// <summary>
        /// Each closed type T gets its own dictionary, so a name never crosses between CallContext
        /// and any CallContext&lt;T&gt;.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AsyncLocal<T>> state
            = new ConcurrentDictionary<string, AsyncLocal<T>>();

        public static void LogicalSetData(string name, T data) =>
            state.GetOrAdd(name, _ => new AsyncLocal<T>()).Value = data;

        public static T LogicalGetData(string name) =>
            state.TryGetValue(name, out var data) ? data.Value : default;
    }
}
