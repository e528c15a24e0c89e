/*
 * Starts, reuses, replaces and stops per-port tunnel processes, and keeps a local proxy route in
 * step with each one. StartAsync first checks the rate-limit gate. It then loops on the operation
 * store's start decision until it can return a result or must throw. A new start runs in the
 * background in RunStartAsync, under a lease from the start serializer. It points the process at
 * the local proxy origin, and the proxy forwards to the request's real origin. Every start, stop
 * and stop-all reports its outcome back to the shared operation store, and the proxy service
 * mirrors that state.
 */
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Models.Tunnel;
using LorneRa.Core.Services.Proxy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRa.Core.Services.Tunnel
{
    public sealed class TunnelService : ITunnelService, IPublicTunnelRuntime
    {
        /// <summary>
        /// Readiness probe that finishes at once; constructors that take no probe use it, so the
        /// background readiness wait in RunStartAsync does nothing.
        /// </summary>
        private sealed class NoopPublicUrlReadinessProbe : IPublicUrlReadinessProbe
        {
            public Task WaitUntilReadyAsync(
                string publicUrl,
                CancellationToken cancellationToken = default)
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Rate-limit service that reports an inactive status and stores nothing; with it the
        /// rate-limit checks never block a start, yet a failure classified as rate-limited still
        /// becomes a CloudflareRateLimitException carrying that inactive status.
        /// </summary>
        private sealed class NoopTunnelRateLimitService : ITunnelRateLimitService
        {
            /// <summary>
            /// One shared instance is enough because the class holds no state.
            /// </summary>
            public static NoopTunnelRateLimitService Instance { get; } = new();

            public Task<TunnelRateLimitStatus> GetStatusAsync(
                CancellationToken cancellationToken = default)
            {
                return Task.FromResult(TunnelRateLimitStatus.Inactive(0));
            }

            public Task<TunnelRateLimitStatus> RecordCloudflareRateLimitAsync(
                CancellationToken cancellationToken = default)
            {
                return Task.FromResult(TunnelRateLimitStatus.Inactive(0));
            }

            public Task ClearAsync(CancellationToken cancellationToken = default)
            {
                return Task.CompletedTask;
            }
        }

        private readonly ITunnelBinaryManager _binaryManager;
        private readonly ITunnelProcessCleaner _processCleaner;
        /// <summary>
        /// Passed to the operation store on every BeginStart; the store, not this class, decides
        /// whether to call it and create a process.
        /// </summary>
        private readonly Func<ITunnelProcess> _processFactory;
        /// <summary>
        /// Holds the per-port tunnel state; every start and stop decision comes from it, and every
        /// outcome is reported back to it.
        /// </summary>
        private readonly ITunnelOperationStore _operationStore;
        private readonly ITunnelProxyService _proxyService;
        private readonly IPublicUrlReadinessProbe _publicUrlReadinessProbe;
        /// <summary>
        /// RunStartAsync holds a lease from this for the whole start attempt, from before its
        /// rate-limit recheck until its completion callbacks have run.
        /// </summary>
        private readonly ITunnelStartSerializer _startSerializer;
        private readonly ITunnelRateLimitService _rateLimitService;
        private readonly ITunnelStartFailureClassifier _failureClassifier;
        private readonly ILogger<TunnelService> _logger;

        /// <summary>
        /// Public overloads with fewer arguments fill in defaults: a new TunnelProxyService, the
        /// no-op readiness probe and a fresh TunnelOperationStore. A logger is only added later in
        /// the chain; NullLogger is used when none is given.
        /// </summary>
        public TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                new TunnelProxyService(),
                new NoopPublicUrlReadinessProbe(),
                new TunnelOperationStore())
        {
        }

        public TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelProxyService proxyService)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                proxyService,
                new NoopPublicUrlReadinessProbe(),
                new TunnelOperationStore())
        {
        }

        public TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelProxyService proxyService,
            IPublicUrlReadinessProbe publicUrlReadinessProbe)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                proxyService,
                publicUrlReadinessProbe,
                new TunnelOperationStore())
        {
        }

        public TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelProxyService proxyService,
            IPublicUrlReadinessProbe publicUrlReadinessProbe,
            ILogger<TunnelService> logger)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                proxyService,
                publicUrlReadinessProbe,
                new TunnelOperationStore(),
                logger)
        {
        }

        public TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelProxyService proxyService,
            IPublicUrlReadinessProbe publicUrlReadinessProbe,
            ITunnelStartSerializer startSerializer,
            ILogger<TunnelService> logger)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                proxyService,
                publicUrlReadinessProbe,
                new TunnelOperationStore(),
                logger,
                startSerializer)
        {
        }

        public TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelProxyService proxyService,
            IPublicUrlReadinessProbe publicUrlReadinessProbe,
            ITunnelStartSerializer startSerializer,
            ITunnelRateLimitService rateLimitService,
            ITunnelStartFailureClassifier failureClassifier,
            ILogger<TunnelService> logger)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                proxyService,
                publicUrlReadinessProbe,
                new TunnelOperationStore(),
                logger,
                startSerializer,
                rateLimitService,
                failureClassifier)
        {
        }

        /// <summary>
        /// Lets the caller supply its own operation store while keeping the default proxy and
        /// probe.
        /// </summary>
        internal TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelOperationStore operationStore)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                new TunnelProxyService(),
                new NoopPublicUrlReadinessProbe(),
                operationStore)
        {
        }

        internal TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelProxyService proxyService,
            IPublicUrlReadinessProbe publicUrlReadinessProbe,
            ITunnelOperationStore operationStore)
            : this(
                binaryManager,
                processCleaner,
                processFactory,
                proxyService,
                publicUrlReadinessProbe,
                operationStore,
                NullLogger<TunnelService>.Instance)
        {
        }

        /// <summary>
        /// Only this constructor assigns fields; every other overload ends here. A null serializer,
        /// rate-limit service or classifier is replaced by the default one.
        /// </summary>
        internal TunnelService(
            ITunnelBinaryManager binaryManager,
            ITunnelProcessCleaner processCleaner,
            Func<ITunnelProcess> processFactory,
            ITunnelProxyService proxyService,
            IPublicUrlReadinessProbe publicUrlReadinessProbe,
            ITunnelOperationStore operationStore,
            ILogger<TunnelService> logger,
            ITunnelStartSerializer? startSerializer = null,
            ITunnelRateLimitService? rateLimitService = null,
            ITunnelStartFailureClassifier? failureClassifier = null)
        {
            _binaryManager = binaryManager;
            _processCleaner = processCleaner;
            _processFactory = processFactory;
            _proxyService = proxyService;
            _publicUrlReadinessProbe = publicUrlReadinessProbe;
            _operationStore = operationStore;
            _startSerializer = startSerializer ?? new TunnelStartSerializer();
            _rateLimitService = rateLimitService ?? NoopTunnelRateLimitService.Instance;
            _failureClassifier = failureClassifier ?? new TunnelStartFailureClassifier();
            _logger = logger;
        }

        /// <summary>
        /// Returns the tunnel result for request.Port, either by starting a process, reusing a
        /// running one, joining a start in flight or replacing an existing tunnel.
        /// </summary>
        public async Task<TunnelResult> StartAsync(TunnelRequest request)
        {
            ValidateRequest(request);
            _logger.LogInformation(
                "Tunnel start requested port={Port} fingerprintPresent={FingerprintPresent}",
                request.Port,
                !string.IsNullOrWhiteSpace(request.Fingerprint));

            // Checked before the store is touched, so an active rate limit throws without creating
            // or changing any per-port operation.
            var rateLimitStatus = await _rateLimitService
                .GetStatusAsync()
                .ConfigureAwait(false);
            if (rateLimitStatus.IsActive)
            {
                _logger.LogInformation(
                    "Tunnel start skipped port={Port} reason=CloudflareRateLimitActive retryAfterUtc={RetryAfterUtc}",
                    request.Port,
                    rateLimitStatus.RetryAfterUtc);
                throw new CloudflareRateLimitException(rateLimitStatus, null);
            }

            // After StopExisting or WaitForStop the loop asks the store again, because the stop
            // has changed the port's state and the next decision may differ.
            while (true)
            {
                var decision = _operationStore.BeginStart(request, _processFactory);

                switch (decision)
                {
                    case TunnelStartDecision.StartNew startNew:
                        _logger.LogDebug(
                            "Tunnel start decision port={Port} action=StartNew",
                            request.Port);
                        // RunStartAsync is not awaited and catches its own exceptions; the caller
                        // waits on the operation's StartTask instead, while RunStartAsync reports
                        // its outcome through CompleteStart or CompleteStartingStop.
                        _ = RunStartAsync(startNew.Operation);
                        return await startNew.Operation.StartTask.ConfigureAwait(false);

                    case TunnelStartDecision.ExistingResult existing:
                        _logger.LogDebug(
                            "Tunnel start decision port={Port} action=ReuseExisting",
                            request.Port);
                        // The route is activated again with this request's origin, fingerprint and
                        // password settings, and the rate limit is cleared, the same as after a
                        // fresh successful start.
                        ActivateProxyRoute(request, existing.Result);
                        await _rateLimitService
                            .ClearAsync()
                            .ConfigureAwait(false);
                        return existing.Result;

                    case TunnelStartDecision.AwaitExisting awaitExisting:
                        _logger.LogDebug(
                            "Tunnel start decision port={Port} action=AwaitExisting",
                            request.Port);
                        // Activates no route here; the joined start activates its own route in
                        // RunStartAsync.
                        return await awaitExisting.ResultTask.ConfigureAwait(false);

                    case TunnelStartDecision.StopExisting stopExisting:
                        _logger.LogDebug(
                            "Tunnel start decision port={Port} action=ReplaceExisting",
                            request.Port);
                        // If the old process fails to stop, StopRunningAsync rethrows, and
                        // StartAsync ends with that exception instead of asking the store again.
                        await StopRunningAsync(stopExisting.Operation)
                            .ConfigureAwait(false);
                        continue;

                    case TunnelStartDecision.WaitForStop waitForStop:
                        await waitForStop.StopTask.ConfigureAwait(false);
                        continue;

                    case TunnelStartDecision.Reject reject:
                        if (reject.Reason == TunnelStartRejectReason.SlotLimitExceeded)
                        {
                            // Callers can tell a full slot limit apart from other rejections by
                            // this exception type; every other reason becomes an
                            // InvalidOperationException.
                            throw new TunnelSlotLimitExceededException(reject.Message);
                        }

                        throw new InvalidOperationException(reject.Message);

                    default:
                        throw new InvalidOperationException("Unknown tunnel start decision.");
                }
            }
        }

        /// <summary>
        /// When the store's Deactivate returns true, only the proxy route for the port is
        /// deactivated and no process is stopped here; otherwise the port's tunnel is fully stopped
        /// through StopTunnelAsync.
        /// </summary>
        public async Task DeactivateAsync(int port)
        {
            _logger.LogInformation("Tunnel deactivate requested port={Port}", port);
            if (_operationStore.Deactivate(port))
            {
                _proxyService.Deactivate(port);
                _logger.LogInformation("Tunnel deactivated port={Port}", port);
                return;
            }

            await StopTunnelAsync(port).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes only the proxy's password settings for the port; nothing here touches the
        /// operation store, and the work runs synchronously.
        /// </summary>
        public Task UpdatePasswordProtectionAsync(
            int port,
            TunnelPasswordProtection passwordProtection)
        {
            ArgumentNullException.ThrowIfNull(passwordProtection);

            _proxyService.UpdatePasswordProtection(port, passwordProtection);
            return Task.CompletedTask;
        }

        private async Task StopTunnelAsync(int port)
        {
            // The store decides between nothing to stop, stopping a running process, or waiting on
            // a stop already in progress.
            var decision = _operationStore.BeginStop(port);

            switch (decision)
            {
                case TunnelStopDecision.NothingToStop:
                    return;

                case TunnelStopDecision.StopRunning stopRunning:
                    await StopRunningAsync(stopRunning.Operation).ConfigureAwait(false);
                    return;

                case TunnelStopDecision.WaitForStop waitForStop:
                    await waitForStop.StopTask.ConfigureAwait(false);
                    return;

                default:
                    throw new InvalidOperationException("Unknown tunnel stop decision.");
            }
        }

        /// <summary>
        /// Returns the store's snapshot in a task that is already complete.
        /// </summary>
        public Task<IReadOnlyList<ActiveTunnel>> GetActiveTunnelsAsync()
        {
            return Task.FromResult<IReadOnlyList<ActiveTunnel>>(
                _operationStore.GetActiveTunnels());
        }

        /// <summary>
        /// Stops every running and pending tunnel, then ends any leftover process started from the
        /// managed binary path, and finally clears the store's stop-all state and all proxy routes.
        /// </summary>
        public async Task StopAllAsync()
        {
            _logger.LogInformation("Tunnel stop all requested");
            var stopAllDecision = _operationStore.BeginStopAll();

            // A second caller during a stop-all returns at once, without waiting for the first one
            // to finish.
            if (stopAllDecision.AlreadyStopping)
            {
                _logger.LogInformation("Tunnel stop all skipped reason=AlreadyStopping");
                return;
            }

            Exception ? stopException = null;
            Exception ? cleanerException = null;

            try
            {
                // Stops of running processes are started here, while pending stops are existing
                // tasks; all are awaited together, and a failure surfaces as the first exception
                // Task.WhenAll rethrows.
                await Task.WhenAll(
                    stopAllDecision.RunningStops.Select(StopRunningAsync)
                        .Concat(stopAllDecision.PendingStops))
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                stopException = exception;
            }

            try
            {
                // Runs even when stopping failed, so any process still running from the same
                // binary path is still ended.
                await _processCleaner.StopByBinaryPathAsync(_binaryManager.BinaryPath)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                cleanerException = exception;
            }

            // Runs whether or not either step failed, so the store leaves its stop-all state and
            // no proxy route outlives the processes.
            _operationStore.CompleteStopAll();
            _proxyService.RemoveAll();
            _logger.LogInformation("Tunnel stop all completed");

            if (stopException is not null)
            {
                // The stop failure is rethrown with its original stack; if the cleaner also
                // failed, the cleaner's exception is dropped.
                ExceptionDispatchInfo.Capture(stopException).Throw();
            }

            if (cleanerException is not null)
            {
                ExceptionDispatchInfo.Capture(cleanerException).Throw();
            }
        }

        /// <summary>
        /// Runs one start attempt in the background. Success and failure are both reported to the
        /// store rather than thrown, and the serializer lease is released on every path.
        /// </summary>
        private async Task RunStartAsync(TunnelStartOperation operation)
        {
            IDisposable ? startLease = null;

            try
            {
                startLease = await _startSerializer.EnterAsync().ConfigureAwait(false);

                // A stop requested while this attempt waited for the lease completes it as stopped
                // with no error, and no process is launched.
                if (operation.StopRequested)
                {
                    _operationStore.CompleteStartingStop(operation, null, null);
                    return;
                }

                var rateLimitStatus = await _rateLimitService
                    .GetStatusAsync()
                    .ConfigureAwait(false);
                if (rateLimitStatus.IsActive)
                {
                    _logger.LogInformation(
                        "cloudflared process start skipped port={Port} reason=CloudflareRateLimitActive retryAfterUtc={RetryAfterUtc}",
                        operation.Port,
                        rateLimitStatus.RetryAfterUtc);
                    // A rate limit that became active while waiting is reported as a start
                    // failure; since no process was launched, nothing is stopped.
                    _operationStore.CompleteStartingStop(
                        operation,
                        new CloudflareRateLimitException(rateLimitStatus, null),
                        null);
                    return;
                }

                var binaryPath = await _binaryManager
                    .EnsureBinaryAsync(null)
                    .ConfigureAwait(false);
                var proxyOrigin = await _proxyService.EnsureStartedAsync()
                    .ConfigureAwait(false);
                _logger.LogDebug("cloudflared process start requested port={Port}", operation.Port);
                var result = await operation.Process.StartAsync(
                        binaryPath,
                        CreateProxyRequest(operation.Request, proxyOrigin))
                    .ConfigureAwait(false);
                _logger.LogDebug(
                    "cloudflared public URL detected port={Port}",
                    operation.Port);

                // The route is activated before the store is told the start completed.
                ActivateProxyRoute(operation.Request, result);

                // A true return is handled as a start that must be undone: the route just
                // activated is removed and the process is stopped, with no start exception.
                if (_operationStore.CompleteStart(operation, result))
                {
                    _proxyService.Remove(operation.Port);
                    await StopStartingOperationAsync(operation, null).ConfigureAwait(false);
                    return;
                }

                // The readiness probe is not awaited, so the result is already available to
                // callers while the probe runs.
                await _rateLimitService.ClearAsync().ConfigureAwait(false);
                _ = WaitForPublicUrlReadinessBestEffortAsync(result.PublicUrl);
            }
            catch (Exception exception)
            {
                // Any failure lands here, including one from the binary manager, the proxy or the
                // rate-limit service. It is classified, the route is removed and the process is
                // stopped, and the store receives the classified exception.
                var classifiedException = await CreateStartFailureExceptionAsync(exception)
                    .ConfigureAwait(false);
                _logger.LogWarning(
                    classifiedException,
                    "Tunnel start failed port={Port} reason={Reason}",
                    operation.Port,
                    GetFailureReason(classifiedException));
                _proxyService.Remove(operation.Port);
                await StopStartingOperationAsync(operation, classifiedException)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Released only after the completion callbacks above have run, including on the
                // early returns.
                startLease?.Dispose();
            }
        }

        /// <summary>
        /// Only a failure the classifier marks as rate-limited is recorded with the rate-limit
        /// service and wrapped with the resulting status; every other exception is returned
        /// unchanged.
        /// </summary>
        private async Task<Exception> CreateStartFailureExceptionAsync(Exception exception)
        {
            var classification = _failureClassifier.Classify(
                new TunnelStartFailure
                {
                    Exception = exception
                });
            if (classification.Reason != TunnelStartFailureReason.CloudflareRateLimited)
            {
                return exception;
            }

            var status = await _rateLimitService
                .RecordCloudflareRateLimitAsync()
                .ConfigureAwait(false);
            return new CloudflareRateLimitException(status, exception);
        }

        /// <summary>
        /// Gives the reason used in the failure log: rate-limit wrappers, TunnelStartException's
        /// own reason, otherwise Unknown.
        /// </summary>
        private static TunnelStartFailureReason GetFailureReason(Exception exception)
        {
            return exception is CloudflareRateLimitException
                ? TunnelStartFailureReason.CloudflareRateLimited
                : exception is TunnelStartException startException
                    ? startException.Reason
                    : TunnelStartFailureReason.Unknown;
        }

        /// <summary>
        /// Stops the process of an unfinished start without throwing; both the start error and any
        /// stop error are handed to the store in the finally block.
        /// </summary>
        private async Task StopStartingOperationAsync(
            TunnelStartOperation operation,
            Exception? startException)
        {
            Exception? stopException = null;
            try
            {
                await operation.Process.StopAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                stopException = exception;
            }
            finally
            {
                _operationStore.CompleteStartingStop(operation, startException, stopException);
            }
        }

        /// <summary>
        /// Started without being awaited, so every exception is swallowed here to keep it from
        /// being left unobserved.
        /// </summary>
        private async Task WaitForPublicUrlReadinessBestEffortAsync(string publicUrl)
        {
            try
            {
                await _publicUrlReadinessProbe
                    .WaitUntilReadyAsync(publicUrl)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Public URL readiness is diagnostic metadata. The manager has
                // already received the result and must continue even if the
                // local diagnostic probe cannot determine readiness.
            }
        }

        /// <summary>
        /// The store is always told the stop finished and the port's proxy route is always removed;
        /// only after that is a stop failure rethrown with its original stack.
        /// </summary>
        private async Task StopRunningAsync(TunnelRunningStopOperation operation)
        {
            Exception? stopException = null;
            try
            {
                await operation.Running.Process.StopAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                stopException = exception;
            }
            finally
            {
                _operationStore.CompleteRunningStop(operation, stopException);
                _proxyService.Remove(operation.Port);
            }

            if (stopException is not null)
            {
                ExceptionDispatchInfo.Capture(stopException).Throw();
            }
        }

        /// <summary>
        /// Port must be at least 1 and the origin must not be blank; no upper bound is checked for
        /// the port.
        /// </summary>
        private static void ValidateRequest(TunnelRequest request)
        {
            if (request.Port < 1
                || string.IsNullOrWhiteSpace(request.OriginUrl))
            {
                throw new ArgumentException(
                    "A tunnel request requires a display port and origin URL.",
                    nameof(request));
            }
        }

        /// <summary>
        /// Copies only Port and sets OriginUrl to the proxy origin, so every other request field
        /// keeps its default in the request the process receives.
        /// </summary>
        private static TunnelRequest CreateProxyRequest(
            TunnelRequest request,
            string proxyOrigin)
        {
            return new TunnelRequest
            {
                Port = request.Port,
                OriginUrl = proxyOrigin
            };
        }

        /// <summary>
        /// Routes the port and its public URL to the request's real origin, together with its
        /// certificate, fingerprint and password settings.
        /// </summary>
        private void ActivateProxyRoute(TunnelRequest request, TunnelResult result)
        {
            _proxyService.Activate(
                new TunnelProxyRoute
                {
                    Port = request.Port,
                    PublicUrl = result.PublicUrl,
                    OriginUrl = request.OriginUrl,
                    AllowInvalidOriginCertificate = request.AllowInvalidOriginCertificate,
                    Fingerprint = request.Fingerprint,
                    PasswordProtection = request.PasswordProtection
                });
        }
    }
}
