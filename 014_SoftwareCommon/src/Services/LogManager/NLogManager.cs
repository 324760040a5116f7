/*
 * Builds an NLog factory of its own with one file target and one rule covering Debug through
 * Fatal. Each ILogManager call is then forwarded to that factory's logger.
 */
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace SoftwareCommon.Services.LogManager;

/// <summary>
/// Logs every level through NLog into one file a day, logDirectory/yyyy-MM-dd.log. NLog creates
/// the directory and never throws on a write it cannot do.
/// </summary>
public class NLogManager : ILogManager
{
    private readonly Logger _logger;

    public NLogManager(string logDirectory)
    {
        var configuration = new LoggingConfiguration();
        // Each line holds the timestamp, the upper-case level, the thread name (or the thread id
        // when unnamed) and the message. An exception's full ToString follows on a new line.
        var fileTarget = new FileTarget("file")
        {
            FileName = Path.Combine(logDirectory, "${shortdate}.log"),
            Layout = "${longdate} ${level:uppercase=true} [${threadname:whenEmpty=${threadid}}] ${message}${onexception:${newline}${exception:format=tostring}}",
        };
        configuration.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, fileTarget);
        // A separate LogFactory keeps this configuration apart from NLog's global configuration.
        _logger = new LogFactory { Configuration = configuration }.GetLogger("Application");
    }

    public void Debug(string message) => _logger.Debug(message);

    public void Info(string message) => _logger.Info(message);

    public void Warn(string message) => _logger.Warn(message);

    public void Error(string message) => _logger.Error(message);

    /// <summary>
    /// NLog takes the exception first, so the arguments are swapped.
    /// </summary>
    public void Error(string message, Exception? exception) => _logger.Error(exception, message);

    public void Fatal(string message) => _logger.Fatal(message);

    public void Fatal(string message, Exception? exception) => _logger.Fatal(exception, message);
}
