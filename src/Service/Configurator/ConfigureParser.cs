/*
 * Read turns one JSON line into a command, then Apply picks a setter from the command name; that
 * setter stores the value and builds the reply. Each setter turns its expected failures into a
 * failed reply rather than throwing, so every handled command yields exactly one reply. Exceptions
 * of other types pass up to the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Service.Configurator;

/// <summary>
/// Reads the configurator's commands and stores what they set: the profile URL through Setup (added and
/// selected), the credentials and the authentication certificate through the IConfiguratorManager, where
/// the headless sign-in takes them from. Relative certificate paths are resolved against workingDirectory.
/// </summary>
public class ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
{
    /// <summary>
    /// On a FormatException this returns null instead of throwing, so callers must check the result
    /// before calling Apply.
    /// </summary>
    public static ConfiguratorCommand Read(string line)
    {
        try
        {
            return Serializer.ToObject<ConfiguratorCommand>(line);
        }
        catch (FormatException e)
        {
            Log.Warn($"Unreadable configurator command: {e.Message}");
            return null;
        }
    }

    public ConfiguratorReply Apply(ConfiguratorCommand command, string workingDirectory)
    {
        Log.Info($"Configurator command '{command.Command}'.");
        // Any other name, "status" included, gets an "Unknown command" failure, and so does a null
        // Command.
        return command.Command switch
        {
            "set-profile-url" => SetProfileUrl(command.Url),
            "set-credentials" => SetCredentials(command.Username, command.Password),
            "set-certificate" => SetCertificate(command.Path, command.Password, workingDirectory),
            _ => ConfiguratorReply.Failed($"Unknown command '{command.Command}'.")
        };
    }

    private ConfiguratorReply SetProfileUrl(string url)
    {
        try
        {
            var profile = setup.AddProfile(url);
            // The manager gets the controller URL only after Setup has accepted the profile; if
            // AddProfile throws, the manager keeps its previous URL.
            configuratorManager.ControllerUrl = profile.ControllerUrl;
            return new ConfiguratorReply { Ok = true, Profile = profile.ExtractedId };
        }
        catch (ErrorMessageException e)
        {
            return ConfiguratorReply.Failed(e.ErrorMessage.Message);
        }
    }

    private ConfiguratorReply SetCredentials(string username, string password)
    {
        // If either value is null or empty, the command fails before anything is stored.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return ConfiguratorReply.Failed("A user name and a password are needed.");
        }

        configuratorManager.StoreCredentials(new Credentials(username, password));
        return new ConfiguratorReply { Ok = true };
    }

    private ConfiguratorReply SetCertificate(string path, string password, string workingDirectory)
    {
        if (string.IsNullOrEmpty(path))
        {
            return ConfiguratorReply.Failed("A certificate path is needed.");
        }

        // A relative path is resolved against workingDirectory, so "certs/user.p12" with "/home/u"
        // gives "/home/u/certs/user.p12". Without a working directory, the process's current
        // directory is used.
        var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(workingDirectory ?? Environment.CurrentDirectory, path);
        try
        {
            var name = configuratorManager.StoreAuthenticationCert(fullPath, password);
            // The name becomes the preferred certificate only after storing has succeeded; a read
            // failure leaves the previous preference in place.
            configuratorManager.PreferredAuthenticationCertificateName = name;
            return new ConfiguratorReply { Ok = true, Certificate = name };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return ConfiguratorReply.Failed($"The certificate could not be read: {e.Message}");
        }
    }
}
