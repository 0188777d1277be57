using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Utility.Json;

namespace Shared.Service.Headless;

/// <summary>
/// Serves configurator connections: each JSON line is a command, each gets one JSON line back. "status" is
/// answered by the ServiceUiHandler, the other commands by the ConfigureParser; after a successful one the
/// waiting sign-in is tried again with the new configuration.
/// </summary>
public class HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
{
    /// <summary>
    /// Starts serving the connection; disposing the result closes it.
    /// </summary>
    public IDisposable Create(ITextMessageCommunication communication, string workingDirectory)
    {
        _ = Task.Run(() => ServeAsync(communication, workingDirectory));
        return communication as IDisposable;
    }

    private async Task ServeAsync(ITextMessageCommunication communication, string workingDirectory)
    {
        Log.Info("Configurator connected.");
        try
        {
            while (true)
            {
                var line = await communication.ReadMessageAsync();
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                ConfiguratorReply reply;
                try
                {
                    reply = Handle(line, workingDirectory);
                }
                catch (IOException e)
                {
                    // Storing the configuration failed; the connection itself is fine.
                    reply = ConfiguratorReply.Failed(e.Message);
                }

                await communication.SendMessageAsync(Serializer.ToJson(reply) + "\n");
            }
        }
        catch (IOException)
        {
            Log.Info("Configurator disconnected.");
        }
        finally
        {
            (communication as IDisposable)?.Dispose();
        }
    }

    private ConfiguratorReply Handle(string line, string workingDirectory)
    {
        var command = ConfigureParser.Read(line);
        if (command?.Command == null)
        {
            return ConfiguratorReply.Failed("Not a configurator command.");
        }

        if (command.Command == "status")
        {
            return serviceUiHandler.Status();
        }

        var reply = configureParser.Apply(command, workingDirectory);
        if (reply.Ok)
        {
            serviceUiHandler.ConfigurationChanged();
        }

        return reply;
    }
}
