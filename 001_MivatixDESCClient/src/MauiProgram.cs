using CommunityToolkit.Maui;
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Mivatix.DESC.Client.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using Microsoft.Maui.Storage;

namespace Mivatix.DESC.Client;

public static class MauiProgram {
   internal const string LogTargetName = "diagnostics";

   public static MauiApp CreateMauiApp()
   {
      XamlConfig  config = new($"/{FileSystem.AppDataDirectory}/Logs", "DESC.Uploader", new ColoredConsoleTarget(LogTargetName));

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
                                        // This named client gets the 10 s timeout from
                                        // AddHttpClient below. The factory runs at resolution,
                                        // after all registrations.
                                        System.Net.Http.HttpClient  httpClient = sp.GetRequiredService<IHttpClientFactory>().CreateClient(Constants.ApiClientKey);
                                        ISettingsService            settings   = sp.GetRequiredService<ISettingsService>();

                                        // The factory runs once, so BaseUrl is the endpoint saved
                                        // when IClient is first resolved.
                                        return
                                           new Client(httpClient)
                                           {
                                              // BaseUrl is wired from live settings; may be null until the user configures a URL.
                                              BaseUrl = settings.EndpointAddress?.ToString()
                                           };
                                     });

      services.AddHttpClient(Constants.ApiClientKey)
              .ConfigureHttpClient(client =>
                                   {
                                      // A request on this client that takes longer than 10 s
                                      // throws TaskCanceledException.
                                      client.Timeout = TimeSpan.FromSeconds(10);
                                   });


      // Uploader service
      services.AddSingleton<IUploader, Uploader>();

      // Validates zip files and folders sent to the uploader.
      services.AddKeyedTransient<IUploadSelectionValidator, UploadSelectionValidator>(Constants.FolderValidatorKey);
      // Consumers resolve a validator by these key constants, so registration and lookup must use
      // the same values.
      services.AddKeyedTransient<IUploadSelectionValidator, UploadSelectionZipValidator>(Constants.ZipFileValidatorKey);

      // Views
      services.AddSingleton<AboutView>();
      // As singletons, each view and its state last for the lifetime of the app.
      services.AddSingleton<SettingsView>();
      services.AddSingleton<UploadView>();
      services.AddSingleton<UploadCertificationView>();

      MauiApp app = builder.Build();

      AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                                             {
                                                // Flushes buffered NLog output before the process
                                                // ends.
                                                NLog.LogManager.Shutdown();
                                             };

      return app;
   }
}
