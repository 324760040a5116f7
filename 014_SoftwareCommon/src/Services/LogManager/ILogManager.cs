/*
 * Logging at five levels, Debug to Fatal; Error and Fatal have overloads that also take an
 * exception.
 */
namespace SoftwareCommon.Services.LogManager;

public interface ILogManager
{
    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message);

    void Error(string message, Exception? exception);

    void Fatal(string message);

    void Fatal(string message, Exception? exception);
}
