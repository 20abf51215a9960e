using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Mivatix.Events;

/// <summary>
/// Represents a subscription service.
/// </summary>
/// <seealso cref="Mivatix.Events.ISubscriptionService" />
public sealed class SubscriptionService : ISubscriptionService
{
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="SubscriptionService"/> class.
    /// </summary>
    /// <param name="serviceProvider">The service provider.</param>
    /// <exception cref="ArgumentNullException">serviceProvider</exception>
    public SubscriptionService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    /// <summary>
    /// Gets the registered consumers for the specified event type.
    /// </summary>
    /// <typeparam name="T">The type of the event.</typeparam>
    public IEnumerable<IConsumer<T>> GetSubscriptions<T>()
    {
        // Resolves anew on each call. With nothing registered it yields an empty sequence, and the
        // default container returns consumers in registration order.
        return _serviceProvider.GetServices<IConsumer<T>>();
    }
}
