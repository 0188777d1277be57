/*
 * Owns a BusinessLogic built by the LogicFactory and the task it runs on. Subclasses call
 * StartBusinessLogic first. That method waits for readiness, logs details about the host, hooks
 * native shim logging at debug level and launches StartAsync on the thread pool.
 * WaitForBusinessLogicThread then blocks until that task ends. ShutdownBusinessLogic only asks the
 * logic to shut down, while Dispose shuts it down and disposes it.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.App
{
    public class ApplicationContext : IDisposable
    {
        private readonly BusinessLogic _businessLogic;
        private readonly Os _osInformation;
        private Task _businessLogicTask;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
        {
            // waitForReady goes straight to the factory; App passes nothing, so it gets the
            // default of true.
            _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
            _osInformation = logicFactory.OsInformation;
        }

        public virtual void Dispose()
        {
            if (_businessLogic == null)
            {
                return;
            }

            _businessLogic.Shutdown();
            _businessLogic.Dispose();
        }

        protected void ShutdownBusinessLogic()
        {
            Log.Debug($"Shutdown business logic");
            _businessLogic?.Shutdown();
        }

        protected async Task StartBusinessLogic()
        {
            await _businessLogic.WaitForReady();
            Log.Info("Process starting.");
            Log.Info($"Running as user '{Environment.UserName}'.");
            Log.Info($"Client Version: {ApplicationVersion.Current()?.Version}");
            Log.Info($"OS Information: {_osInformation.Name} {_osInformation.Version}");
            Log.Info($"Runtime Version: {Environment.Version}");
            Log.Info($"Hostname: {Environment.MachineName}");
            Log.Info($"DNS Hostname: {Dns.GetHostName()}");
            SetShimLogging();
            Log.Info("Using: " + SslWrapper.shim_get_ssl_version());
            // Not awaited: the task is stored so that WaitForBusinessLogicThread can block on it
            // later, and StartBusinessLogic returns once it is scheduled.
            _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
            Log.Debug("BusinessLogic Thread ended");
        }

        /// <summary>
        /// The delegates live in static readonly fields so they stay referenced as long as native
        /// code may call them; an inline delegate could be garbage collected while still
        /// registered.
        /// </summary>
        private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
        private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

        private static void SetShimLogging()
        {
            // Native log callbacks are registered only when the log level is Debug or more
            // verbose; otherwise no callback is set.
            if (Log.Level > LogLevel.Debug)
            {
                return;
            }

            SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
            Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
        }

        private static void LogFunction(string text)
        {
            Log.Debug($"SHIM: '{text}'");
        }

        protected void WaitForBusinessLogicThread()
        {
            Log.Debug("Waiting for logic thread to end");
            if (_businessLogicTask == null)
            {
                return;
            }

            // GetResult blocks the caller and rethrows a faulted task's exception directly rather
            // than wrapped in an AggregateException.
            _businessLogicTask.GetAwaiter().GetResult();
            Log.Debug("Logic thread ended");
        }
    }
}
