/*
 * Delivers an event to each consumer that the subscription service returns for the event type,
 * awaiting them one after another in the order the sequence yields them. When a consumer throws,
 * its exception is logged and swallowed, so the remaining consumers still run and that consumer's
 * failure does not reach the caller of Publish. Errors raised while resolving the sequence are
 * outside this handling.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Mivatix.Events;

/// <summary>
/// Provides event publishing and consuming capabilities.
/// </summary>
public sealed class EventPublisher : IEventPublisher
{
    private readonly ILogger _logger;
    private readonly ISubscriptionService _subscriptionService;

    public EventPublisher(ILoggerFactory loggerFactory, ISubscriptionService subscriptionService)
    {
        _logger = loggerFactory?.CreateLogger(GetType()) ?? throw new ArgumentNullException(nameof(loggerFactory));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
    }

    #region IEventPublisher Methods
    /// <summary>
    /// Publishes the specified message.
    /// </summary>
    /// <typeparam name="T">The type of the event.</typeparam>
    /// <param name="eventMessage">The message.</param>
    public async Task Publish<T>(T eventMessage)
    {
        // Execute Subscriptions
        var subscriptions = _subscriptionService.GetSubscriptions<T>();
        foreach (var subscription in subscriptions)
        {
            // Because each consumer is awaited inside the loop, a slow consumer delays every
            // consumer after it, and none run in parallel.
            await PublishToConsumer(subscription, eventMessage).ConfigureAwait(false);
        }
    }
    #endregion

    #region Private Helpers
    private async Task PublishToConsumer<T>(IConsumer<T> consumer, T eventMessage)
    {
        try
        {
            await consumer.HandleEvent(eventMessage).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failure while logging is also discarded, so logging cannot turn a consumer's error
            // into an exception from Publish.
            try
            {
                _logger.LogError(ex, ex.Message);
            }
            catch (Exception)
            {
            }
        }
    }
    #endregion
}
