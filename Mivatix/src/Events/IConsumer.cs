using System.Threading.Tasks;

namespace Mivatix.Events;

/// <summary>
/// Handles events of type <typeparamref name="T"/>.
/// </summary>
/// <typeparam name="T">The type of the event.</typeparam>
public interface IConsumer<T>
{
    /// <summary>
    /// Handles the event.
    /// </summary>
    /// <param name="eventMessage">The message.</param>
    Task HandleEvent(T eventMessage);
}
