using CommunityToolkit.Maui;
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Mivatix.DESC.Client.Framework.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using Microsoft.Maui.Storage;

namespace Mivatix.DESC.Client;

public static class MauiProgram {
   internal const string LogTargetName = "diagnostics";

   /// <param name="configurePlatform">Lets a hosting platform add its own services before the app is
   /// built; the Windows start passes none.</param>
   public static MauiApp CreateMauiApp(Action<MauiAppBuilder>? configurePlatform = null)
   {
      NLogConfig  config = new(Path.Combine(FileSystem.AppDataDirectory, "Logs"), "DESC.Uploader", new ColoredConsoleTarget(LogTargetName));

      MauiAppBuilder builder =
         MauiApp.CreateBuilder()
                .ConfigureAppImplementations()
                .ConfigureFonts()
                .UseMauiCommunityToolkit();

      builder.Logging.SetMinimumLevel(LogLevel.Debug)
                     .AddNLog(config);

      IServiceCollection services = builder.Services;

      // Storage layer
      services.AddSingleton<ISettingsService, SettingsService>();

      // Auth
      services.AddSingleton<IAuthService, AuthService>();

      // API Client
      services.AddSingleton<IClient>(sp =>
                                     {
                                        // This named client gets the 10 s attempt timeout from
                                        // its resilience handler below. The factory runs at
                                        // resolution, after all registrations.
                                        System.Net.Http.HttpClient  httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient(Constants.ApiClientKey);
                                        ISettingsService            settings   = sp.GetRequiredService<ISettingsService>();

                                        // The factory runs once, so BaseUrl is the endpoint saved
                                        // when IClient is first resolved.
                                        return
                                           new Proxies.Upload.Client(httpClient)
                                           {
                                              // BaseUrl is wired from live settings; may be null until the user configures a URL.
                                              BaseUrl = settings.EndpointAddress?.ToString()
                                           };
                                     });

      services.AddHttpClient(Constants.ApiClientKey)
              .ConfigureHttpClient(client =>
                                   {
                                      // The resilience handler cuts each attempt at 10 s; a
                                      // RequestTimeoutScope gives the requests made inside it
                                      // longer, so the client itself sets no limit.
                                      client.Timeout = Timeout.InfiniteTimeSpan;
                                   })
              .AddInteractiveApiResilience(TimeSpan.FromSeconds(10))
              .AddHttpMessageHandler<AccessTokenHandler>();


      // Validates zip files and folders sent to the uploader.
      services.AddKeyedTransient<IUploadSelectionValidator, UploadSelectionValidator>(Constants.FolderValidatorKey);
      // Consumers resolve a validator by these key constants, so registration and lookup must use
      // the same values.
      services.AddKeyedTransient<IUploadSelectionValidator, ZipFileSelectionValidator>(Constants.ZipFileValidatorKey);

      // Views
      // As singletons, each view and its state last for the lifetime of the app.
      services.AddSingleton<SetupPage>();
      services.AddSingleton<MainPage>();

      configurePlatform?.Invoke(builder);

      MauiApp app = builder.Build();

      AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                                             {
                                                // Flushes buffered NLog output before the process
                                                // ends.
                                                NLog.LogManager.Shutdown();
                                             };

      return app;
   }

   /// <summary>
   /// The app's own registrations: the application, the pages made afresh each time they are shown,
   /// their view models, and the services they share.
   /// </summary>
   public static MauiAppBuilder ConfigureAppImplementations(this MauiAppBuilder builder)
   {
      builder.UseMauiApp<App>();

      IServiceCollection services = builder.Services;

      services.AddSingleton<IErrorHandler, ErrorHandler>();
      services.AddSingleton<DiagnosticsPanelViewModel>();
      services.AddSingleton<UpdateBannerViewModel>();
      services.AddSingleton<MaintenanceIndicatorViewModel>();
      services.AddSingleton<UploadActivity>();

      services.AddSingleton<IUpdateService, UpdateService>();
      services.AddHttpClient(Constants.UpdateClientKey);

      services.AddTransient<AccessTokenHandler>();
      // Made per fileset page, from the same named client and endpoint as IClient.
      services.AddTransient(sp => new FilesetContentClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient(Constants.ApiClientKey))
                                  {
                                     BaseUrl = sp.GetRequiredService<ISettingsService>().EndpointAddress?.ToString()
                                  });
      services.AddTransient<TransferQueue>();

      services.AddTransient<LoginPage>();
      services.AddTransient<LoginViewModel>();
      services.AddTransient<SetupViewModel>();
      services.AddTransient<MainViewModel>();
      services.AddTransient<FilesetPage>();
      services.AddTransient<FilesetViewModel>();

      return builder;
   }

   /// <summary>Registers the icon font under the "FontAwesome" alias that the pages name.</summary>
   public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder) =>
      builder.ConfigureFonts(fonts => fonts.AddFont("fa-solid-900.ttf", "FontAwesome"));
}

/// <summary>Hands the signed-in user's access token to each request of the API's client.</summary>
internal sealed class AccessTokenHandler(IAuthService auth) : DelegatingHandler
{
   protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
   {
      AuthenticationResult token = await auth.GetAccessTokenAsync(cancellationToken);
      request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);
      return await base.SendAsync(request, cancellationToken);
   }
}
