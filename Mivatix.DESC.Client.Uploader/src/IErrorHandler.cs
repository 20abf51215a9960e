using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client;

/// <summary>
/// Reports errors to the person: each is logged and shown in the diagnostics panel with its details.
/// </summary>
public interface IErrorHandler
{
   /// <summary>
   /// Logs the exception and opens the diagnostics panel with <paramref name="context"/> as its
   /// title; rethrows it afterwards when <paramref name="throwException"/> is true.
   /// </summary>
   Task HandleAsync(Exception exception, string? context = null, bool throwException = false);

   /// <summary>Same as <see cref="HandleAsync"/> for an exception nothing caught; never rethrows.</summary>
   Task HandleUnhandledAsync(Exception exception, string? context = null);

   /// <summary>
   /// The first API exception in the chain of inner exceptions, starting with the exception itself;
   /// null when there is none.
   /// </summary>
   static IApiException? FindApiException(Exception? exception)
   {
      for (Exception? current = exception; current is not null; current = current.InnerException)
      {
         if (current is IApiException apiException)
            return apiException;
      }

      return null;
   }
}

/// <inheritdoc cref="IErrorHandler"/>
public sealed class ErrorHandler : IErrorHandler
{
   private readonly DiagnosticsPanelViewModel _panel;
   private readonly ILogger _logger;

   public ErrorHandler(DiagnosticsPanelViewModel panel, ILoggerFactory loggerFactory)
   {
      _panel = panel ?? throw new ArgumentNullException(nameof(panel));
      _logger = loggerFactory?.CreateLogger(GetType()) ?? throw new ArgumentNullException(nameof(loggerFactory));
   }

   public async Task HandleAsync(Exception exception, string? context = null, bool throwException = false)
   {
      ArgumentNullException.ThrowIfNull(exception);
      _logger.LogError(exception, "{Context}", context ?? "An error occurred.");
      await ShowAsync(exception, context, isFatal: false);

      if (throwException)
         System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
   }

   public Task HandleUnhandledAsync(Exception exception, string? context = null)
   {
      ArgumentNullException.ThrowIfNull(exception);
      _logger.LogCritical(exception, "{Context}", context ?? "Unhandled exception.");
      return ShowAsync(exception, context, isFatal: true);
   }

   private async Task ShowAsync(Exception exception, string? context, bool isFatal)
   {
      var info = new DiagnosticInfo
      {
         AppVersion = typeof(ErrorHandler).Assembly.GetName().Version?.ToString() ?? string.Empty,
         RuntimeVersion = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
         OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
         ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
         Message = exception.Message,
         StackTrace = exception.StackTrace,
         IsFatal = isFatal,
         InnerExceptions = EnumerateInner(exception)
            .Select(inner => new InnerExceptionInfo
            {
               ExceptionType = inner.GetType().FullName ?? inner.GetType().Name,
               Message = inner.Message,
               StackTrace = inner.StackTrace,
            })
            .ToList(),
      };

      try
      {
         await MainThread.InvokeOnMainThreadAsync(() =>
            _panel.Open(context ?? "Unexpected Error", exception.GetBaseException().Message, info));
      }
      catch (Exception showException)
      {
         // With no UI to show it on, the log entry above is all that remains.
         _logger.LogWarning(showException, "Could not show the diagnostics panel.");
      }
   }

   private static IEnumerable<Exception> EnumerateInner(Exception exception)
   {
      for (Exception? inner = exception.InnerException; inner is not null; inner = inner.InnerException)
         yield return inner;
   }
}
