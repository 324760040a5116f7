/*
 * Provides the key that clients must present to authenticate, stored in a text file under the
 * user's local application data folder. The first call creates the file with a random key; later
 * calls read the same file, so the key stays the same across restarts. Failures come back as an
 * error string rather than an exception, and null means success.
 */
using System.Security.Cryptography;

namespace JsonCommandServer.Utilities;

public static class JsonAuthenticationUtils
{
    private const string JsonSecretKeyFileName = "json_secret_key.txt";

    private const string CompanyDirectoryName = "Alrinor Microsystems";
    private const string SoftwareSuiteDirectoryName = "Cyvonex";

    /// <summary>
    /// Count of random bytes; Base64 turns 64 bytes into an 88-character string ending in "==".
    /// </summary>
    private const int SecretKeyLength = 64;

    public static string GetJsonSecretKey(out string jsonSecretKey)
    {
        jsonSecretKey = null;
        try
        {
            var jsonSecretKeyFilePath = GetJsonSecretKeyFilePath();

            if (!File.Exists(jsonSecretKeyFilePath))
            {
                var error = GenerateJsonSecretKey();
                if (error != null)
                {
                    return error;
                }
            }

            // Trimmed so that whitespace or a trailing newline in the file does not become part of
            // the key the server compares.
            jsonSecretKey = File.ReadAllText(jsonSecretKeyFilePath).Trim();

            return null;
        }
        catch (Exception e)
        {
            return $"Failed to get JSON secret key: {e.Message}";
        }
    }

    private static string GenerateJsonSecretKey()
    {
        try
        {
            var jsonSecretKeyFilePath = GetJsonSecretKeyFilePath();

            var directory = Path.GetDirectoryName(jsonSecretKeyFilePath);
            // Creates the nested folders the first time the key is generated.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var randomBytes = RandomNumberGenerator.GetBytes(SecretKeyLength);
            var secretKey = Convert.ToBase64String(randomBytes);

            File.WriteAllText(jsonSecretKeyFilePath, secretKey);

            return null;
        }
        catch (Exception e)
        {
            return $"Failed to generate JSON secret key: {e.Message}";
        }
    }

    private static string GetJsonSecretKeyFilePath()
    {
        var localApplicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localApplicationDataFolderPath, CompanyDirectoryName, SoftwareSuiteDirectoryName, JsonSecretKeyFileName);
    }
}
