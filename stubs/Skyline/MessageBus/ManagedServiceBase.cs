// Stand-in for the SystemLink platform (service host library); written from this project's callers.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus
{
    public class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Func<ITraceLogger, ApiKeyAuthHandler> CreateAuthHandler { get; set; }
    }

    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public int NumberOfWorkConsumers { get; set; } = 1;
        public bool NoConfigurationRequest { get; set; }
        public List<string> ConfigurationSections { get; set; } = new List<string>();
        public MessageSubscriberBuilder WorkSubscriberBuilder { get; set; }
    }

    /// <summary>
    /// A service on the bus: a work subscriber (requests, auth checked), an instance subscriber (messages
    /// routed to this instance) and its configuration.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly ManualResetEvent _shutdownEvent;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            _shutdownEvent = shutdownEvent;
            TraceLogger = new ConsoleTraceLogger(builder.Name);
            MessageService = MessageService.Default;
            WorkSubscriber = new MessageSubscriber(MessageService, builder.Name, builder.NumberOfWorkConsumers,
                builder.WorkSubscriberBuilder?.CreateAuthHandler?.Invoke(TraceLogger), TraceLogger);
            InstanceSubscriber = new MessageSubscriber(MessageService, builder.Name + ".Instance", 1, null, TraceLogger);
        }

        public ITraceLogger TraceLogger { get; }
        public MessageService MessageService { get; }
        public MessageSubscriber WorkSubscriber { get; }
        public MessageSubscriber InstanceSubscriber { get; }

        /// <summary>
        /// The error TrySetConfiguration gave at start-up (the shutdown event was set), or null.
        /// </summary>
        public Error ConfigurationError { get; private set; }

        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        protected void Initialize()
        {
            var sections = _builder.NoConfigurationRequest
                ? new List<SectionKeyValues>()
                : ConfigurationManagerService.ReadSections(_builder.ConfigurationSections);
            ConfigurationError = TrySetConfiguration(sections);
            if (ConfigurationError != null)
            {
                TraceLogger.Error(ConfigurationError);
                _shutdownEvent?.Set();
            }
        }

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback) =>
            WorkSubscriber.RegisterCallback(messageType.Name, callback);

        protected void RegisterInstanceSubscriberCallback(Type messageType, Action<GenericMessage> callback) =>
            InstanceSubscriber.RegisterCallback(messageType.Name, callback);

        protected void PublishResponse(GenericMessage response) => MessageService.PublishResponse(response);

        protected void PublishGenericResponse(GenericMessage response) => MessageService.PublishResponse(response);

        /// <summary>
        /// Sends a message to another service; what it sends back is routed to this instance.
        /// </summary>
        protected void PublishRoutedMessage(GenericMessage message)
        {
            message.Header.ReplyTo = InstanceSubscriber.Address;
            MessageService.Publish(message);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                WorkSubscriber.Dispose();
                InstanceSubscriber.Dispose();
            }
        }
    }

    /// <summary>
    /// Requests and broadcasts from code that is not a service itself.
    /// </summary>
    public class AmqpServiceCommunicator : IAmqpServiceCommunicator
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        private readonly MessageService _messageService;

        public AmqpServiceCommunicator(MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, MessageService messageService)
        {
            _messageService = messageService;
        }

        public void PublishBroadcast(GenericMessage message) => _messageService.PublishBroadcast(message);

        public GenericMessage PublishRequest(GenericMessage request) => _messageService.Request(request, RequestTimeout);
    }

    public class TracePoint
    {
        public TracePoint(string name)
        {
            var trace = Environment.GetEnvironmentVariable("SKYLINE_TRACE");
            Name = name;
            IsEnabled = trace != null && (trace == "*" || Array.IndexOf(trace.Split(','), name) >= 0);
        }

        public string Name { get; }
        public bool IsEnabled { get; }
    }

    /// <summary>
    /// Writes errors to standard error and enabled trace points (environment variable SKYLINE_TRACE:
    /// a comma-separated list of trace point names, or *) to standard output.
    /// </summary>
    public class ConsoleTraceLogger : ITraceLogger
    {
        private readonly string _name;

        public ConsoleTraceLogger(string name)
        {
            _name = name;
        }

        public TracePoint MakeTracePoint(string name) => new TracePoint(name);

        public void Error(string message) => Console.Error.WriteLine($"[{_name}] Error: {message}");

        public void Error(Error error) => Error(error?.ToString());

        public void Log(TracePoint tracePoint, string message)
        {
            if (tracePoint.IsEnabled)
            {
                Console.WriteLine($"[{_name}] {tracePoint.Name}: {message}");
            }
        }
    }
}
