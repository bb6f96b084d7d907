using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Messages;

namespace Selravo.Atlas.Infrastructure.Licensing;

    /// <summary>
    /// Sends diagnostics messages to Pulse from Atlas.
    /// </summary>
    public sealed class AtlasDiagnosticsSender
    {
        /// <summary>Product component identifier used in Pulse diagnostics.</summary>
        private const string Component = "Atlas";

        /// <summary>Service provider used to resolve the Portal client.</summary>
        private readonly IServiceProvider? _serviceProvider;

        /// <summary>Logger for send attempts and outcomes.</summary>
        private readonly ILogger _logger;

        /// <summary>Initializes a new instance of the <see cref="AtlasDiagnosticsSender"/> class.</summary>
        /// <param name="logger">Logger for send attempts and outcomes.</param>
        /// <param name="serviceProvider">Service provider used to resolve Portal services.</param>
        public AtlasDiagnosticsSender(ILogger logger, IServiceProvider? serviceProvider = null)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>Sends a message to Pulse if the Portal client is registered.</summary>
        /// <param name="message">The message to send.</param>
        public void Send(MessagePayloadDto message)
        {
            // The client is resolved on each send, so a missing registration simply means no Pulse
            // delivery rather than an error.
            PortalClient? portalClient = _serviceProvider?.GetService<PortalClient>();
            if (portalClient is null)
            {
                _logger.LogDebug("{Component} skipping {Message} message - PortalClient not registered", Component, message.Message);
                return;
            }

            _logger.LogDebug("{Component} sending {Message} message to Pulse", Component, message.Message);
            // Fire-and-forget: Send returns before delivery, the caller never learns the outcome,
            // and the send cannot be cancelled by host shutdown.
            _ = Task.Run(async () =>
            {
                try
                {
                    MessageSendResult result = await portalClient.SendMessageAsync(message, CancellationToken.None);
                    _logger.LogDebug("{Component} {Message} message result: {Result}", Component, message.Message, result);
                }
                catch (Exception ex)
                {
                    // Failures are logged here only, because nothing awaits this task and an
                    // escaping exception would otherwise go unobserved.
                    _logger.LogWarning(ex, "{Component} failed to send {Message} message: {Error}", Component, message.Message, ex.Message);
                }
            });
        }
    }
