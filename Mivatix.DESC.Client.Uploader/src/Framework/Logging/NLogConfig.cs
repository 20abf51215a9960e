using NLog;
using NLog.Config;
using NLog.Targets;

namespace Mivatix.DESC.Client.Framework.Logging;

/// <summary>
/// The app's NLog configuration: a log file named after the app in the given folder, and the given
/// target beside it.
/// </summary>
public sealed class NLogConfig : LoggingConfiguration
{
   public NLogConfig(string logDirectory, string fileName, Target target)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
      ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
      ArgumentNullException.ThrowIfNull(target);

      LogServiceHelper.LogFilePath = Path.Combine(logDirectory, fileName + ".log");

      var file = new FileTarget("logfile")
      {
         FileName = LogServiceHelper.LogFilePath,
         Layout   = "${longdate} ${level:uppercase=true} ${logger:shortName=true}: ${message}${onexception:${newline}${exception:format=tostring}}",
      };

      AddRule(LogLevel.Debug, LogLevel.Fatal, file);
      // The given target hears the app's own information, and only warnings from the frameworks.
      LoggingRules.Add(new LoggingRule("Mivatix.*", LogLevel.Info, LogLevel.Fatal, target) { Final = true });
      AddRule(LogLevel.Warn, LogLevel.Fatal, target);
   }
}

/// <summary>Where the app's log is written.</summary>
public static class LogServiceHelper
{
   /// <summary>The log file of the configuration in use; set when <see cref="NLogConfig"/> is made.</summary>
   public static string LogFilePath { get; internal set; } = string.Empty;
}
