using System.Threading.Tasks;

namespace Mivatix.Events;

/// <summary>
/// Publishes events to the consumers subscribed to them.
/// </summary>
public interface IEventPublisher
{
    /// <summary>
    /// Publishes the specified message.
    /// </summary>
    /// <typeparam name="T">The type of the event.</typeparam>
    /// <param name="eventMessage">The message.</param>
    Task Publish<T>(T eventMessage);
}
