#pragma warning disable

using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Net.Http.Headers;

namespace Mivatix.DESC.Client
{
    /// <summary>
    /// Convenience <see cref="ApiResult"/> helpers bound to the Upload generated client.
    /// Eliminates the repeated <c>(ct) => call(client, ct)</c> ceremony at consumer
    /// call sites so callers pass the method group directly.
    /// </summary>
    public static class UploadClientInvokeExtensions
    {
        /// <summary>
        /// Invokes an operation on the generated client and captures any outcome as
        /// an <see cref="ApiResult{T, TProblem}"/>; never throws.
        /// </summary>
        /// <typeparam name="T">Success result type.</typeparam>
        /// <param name="client">The generated client the operation will be bound to.</param>
        /// <param name="call">Operation to invoke, bound to the client.</param>
        /// <param name="logger">Optional logger for diagnostics.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        public static Task<ApiResult<T, Proxies.Upload.ProblemDetails>> InvokeAsync<T>(
            this Proxies.Upload.IClient client,
            Func<Proxies.Upload.IClient, CancellationToken, Task<T>> call,
            ILogger logger = null, CancellationToken cancellationToken = default)
        {
            // The client is captured in a closure so ApiResult.InvokeAsync only ever sees a
            // delegate that takes a token. The token handed to call is the one
            // ApiResult.InvokeAsync passes into the lambda, not cancellationToken itself. The task
            // is returned without awaiting, so this method adds no async state machine of its own.
            return ApiResult.InvokeAsync<T, Proxies.Upload.ProblemDetails>(ct => call(client, ct), logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, cancellationToken);
        }

        /// <summary>
        /// Invokes an operation on the generated client and captures any outcome as
        /// an <see cref="ApiResult{TProblem}"/>; never throws.
        /// </summary>
        /// <param name="client">The generated client the operation will be bound to.</param>
        /// <param name="call">Operation to invoke, bound to the client.</param>
        /// <param name="logger">Optional logger for diagnostics.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        public static Task<ApiResult<Proxies.Upload.ProblemDetails>> InvokeAsync(
            this Proxies.Upload.IClient client,
            Func<Proxies.Upload.IClient, CancellationToken, Task> call,
            ILogger logger = null, CancellationToken cancellationToken = default)
        {
            // Same binding as the generic overload, but for operations with no success value. The
            // problem type is fixed to the Upload proxy's ProblemDetails, so callers never have to
            // name it.
            return ApiResult.InvokeAsync<Proxies.Upload.ProblemDetails>(ct => call(client, ct), logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, cancellationToken);
        }
    }
}
