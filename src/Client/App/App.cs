/*
 * Runs the client process by adding a service listener to the business logic owned by
 * ApplicationContext. The listener comes from an injected factory, and its OnShutdown event is
 * wired to ShutdownBusinessLogic. RunUntilExit starts the listener before the business logic and
 * then blocks on the logic task. RestartServiceListenerIfNeededAsync creates a listener when none
 * exists; otherwise it pings the current one and replaces it when all three pings fail. Dispose
 * detaches and disposes the listener before the base class shuts down and disposes the logic.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App
{
    public class App : ApplicationContext
    {
        public const bool DefaultQuitOnConnectionLost = true;
        private const bool _isDebug = false;
        private readonly IServiceListenerFactory _serviceListenerFactory;
        private IServiceListener _serviceListener;

        public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory) : base(logicFactory)
        {
            _serviceListenerFactory = serviceListenerFactory;
        }

        public static void RegisterAppExceptionHandler()
        {
            // The handler only writes the exception to the fatal log; it does not mark it handled
            // or keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var e = (Exception)args.ExceptionObject;
                Log.Fatal(
                    LogExtensions.CreateCallerLog(nameof(App), $"Unhandled exception '{e}"));
            };
        }

        /// <summary>
        /// Invokes func and returns its result every time; nothing in this method looks at the
        /// build configuration.
        /// </summary>
        public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
        {
            return func.Invoke();
        }

        public override void Dispose()
        {
            if (_serviceListener != null)
            {
                // Unsubscribing first means the disposed listener no longer holds a reference to
                // this App and can no longer call ShutdownBusinessLogic.
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
                // Clearing the field makes a later RestartServiceListenerIfNeededAsync create a
                // new listener instead of pinging a disposed one.
                _serviceListener = null;
            }

            base.Dispose();
        }

        public async Task RestartServiceListenerIfNeededAsync()
        {
            if (_serviceListener == null)
            {
                RestartServiceListener();
            }
            else
            {
                await CheckServiceListenerAsync();
            }
        }

        private async Task CheckServiceListenerAsync()
        {
            // Trace: three pings, with a one-second delay only between them, so a dead listener
            // costs three pings plus two seconds of waiting before it is replaced.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (await _serviceListener.PingAsync(1000))
                {
                    return;
                }

                if (attempt < 2)
                {
                    await Task.Delay(1000);
                }
            }

            Log.Warn("Failed to ping UI - restarting service listener");
            RestartServiceListener();
        }

        public void RestartServiceListener()
        {
            if (_serviceListener != null)
            {
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
            }

            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            // The handler is attached before Start so that a shutdown raised while the listener
            // starts still reaches the business logic.
            _serviceListener.OnShutdown += ShutdownBusinessLogic;
            _serviceListener.Start();
        }

        /// <summary>
        /// The listener starts first, because the business logic waits for the UI's ready. This then
        /// blocks until the logic task ends.
        /// </summary>
        public async Task RunUntilExit()
        {
            RestartServiceListener();
            await StartBusinessLogic();
            // Blocks this async method synchronously until the task stored by StartBusinessLogic
            // finishes.
            WaitForBusinessLogicThread();
        }
    }
}
