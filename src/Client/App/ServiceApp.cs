/*
 * Runs the client as a system service. The constructor builds a UI handler and a configure parser,
 * combines them in a headless connection factory, and hands that factory to the service listener.
 * StartService starts the listener before the business logic and, when blocking, waits for the
 * business-logic thread to end. Dispose releases the UI handler, shuts down the business logic and
 * waits for its thread, then disposes the listener and the base context.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App;

public class ServiceApp : ApplicationContext, ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    public ServiceApp(StatusProvider statusProvider,
        IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager,
        IPlatformTools platformTools,
        LogicFactory logicFactory,
        string workingDirectory = null
    ) : base(logicFactory, false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);

        var configureParser = new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup);
        var headlessConnectionFactory = new HeadlessConnectionFactory(configureParser, _serviceUiHandler);

        _serviceListener = new ServiceListener(communicationServerFactory, headlessConnectionFactory, workingDirectory);
    }

    public override void Dispose()
    {
        _serviceUiHandler.Dispose();
        // The business logic is shut down and its thread joined before the listener goes away.
        ShutdownBusinessLogic();
        WaitForBusinessLogicThread();
        _serviceListener.Dispose();
        base.Dispose();
    }

    public async Task StartService(bool blocking = false)
    {
        _serviceListener.Start();
        await StartBusinessLogic();

        if (blocking)
        {
            WaitForBusinessLogicThread();
        }
    }
}
