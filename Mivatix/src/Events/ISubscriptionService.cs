using System.Collections.Generic;

namespace Mivatix.Events;

/// <summary>
/// Finds the consumers subscribed to an event type.
/// </summary>
public interface ISubscriptionService
{
    /// <summary>
    /// Gets the registered consumers for the specified event type.
    /// </summary>
    /// <typeparam name="T">The type of the event.</typeparam>
    IEnumerable<IConsumer<T>> GetSubscriptions<T>();
}
