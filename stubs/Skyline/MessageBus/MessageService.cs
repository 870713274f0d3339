// Stand-in for the SystemLink platform (in-process message bus); written from this project's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The bus: hands each message, serialized, to the subscribers of its name and each response to the
    /// caller that waits for it. It starts the platform's stand-in services (timer, notification).
    /// </summary>
    public class MessageService
    {
        private readonly List<MessageSubscriber> _subscribers = new List<MessageSubscriber>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>> _waiting =
            new ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>>();

        public MessageService()
        {
            TimerService.Start(this);
            NotificationService.Start(this);
        }

        /// <summary>
        /// The bus shared by everything in the process.
        /// </summary>
        public static MessageService Default { get; } = new MessageService();

        /// <summary>
        /// Sends a request to a subscriber of its name and waits for the response; null on timeout or when none subscribes.
        /// </summary>
        public GenericMessage Request(GenericMessage request, TimeSpan timeout)
        {
            var id = request.Header.CorrelationId;
            var waiter = new TaskCompletionSource<GenericMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting[id] = waiter;
            try
            {
                return Publish(request) && waiter.Task.Wait(timeout) ? waiter.Task.Result : null;
            }
            finally
            {
                _waiting.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Sends a message to the (latest) subscriber of its name; false when none subscribes.
        /// </summary>
        public bool Publish(GenericMessage message) => Deliver(s => s.Handles(message.MessageName), message, false);

        public void PublishBroadcast(GenericMessage message) => Deliver(s => s.Handles(message.MessageName), message, true);

        /// <summary>
        /// Hands a response to the caller waiting for its correlation id, if any.
        /// </summary>
        public void PublishResponse(GenericMessage response)
        {
            if (_waiting.TryGetValue(response.Header.CorrelationId, out var waiter))
            {
                waiter.TrySetResult(response.ToGenericMessage());
            }
        }

        /// <summary>
        /// Subscribes to the messages (requests or broadcasts) of a name; dispose the result to unsubscribe.
        /// </summary>
        public MessageSubscriber Subscribe(string messageName, Action<GenericMessage> callback)
        {
            var subscriber = new MessageSubscriber(this, messageName);
            subscriber.RegisterCallback(messageName, callback);
            return subscriber;
        }

        internal bool Send(string address, GenericMessage message) => Deliver(s => s.Address == address, message, false);

        internal void Add(MessageSubscriber subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
        }

        internal void Remove(MessageSubscriber subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(subscriber);
            }
        }

        private bool Deliver(Func<MessageSubscriber, bool> match, GenericMessage message, bool all)
        {
            var generic = message.ToGenericMessage();
            lock (_subscribers)
            {
                var targets = _subscribers.Where(match).Reverse().Take(all ? int.MaxValue : 1).ToList();
                targets.ForEach(s => s.Post(generic));
                return targets.Count > 0;
            }
        }
    }

    /// <summary>
    /// A queue on the bus with its own worker threads and a callback per message name.
    /// </summary>
    public class MessageSubscriber : IDisposable
    {
        private readonly MessageService _messageService;
        private readonly ApiKeyAuthHandler _authHandler;
        private readonly ITraceLogger _traceLogger;
        private readonly BlockingCollection<GenericMessage> _queue = new BlockingCollection<GenericMessage>();
        private readonly ConcurrentDictionary<string, Action<GenericMessage>> _callbacks = new ConcurrentDictionary<string, Action<GenericMessage>>();

        public MessageSubscriber(MessageService messageService, string name, int numberOfConsumers = 1,
            ApiKeyAuthHandler authHandler = null, ITraceLogger traceLogger = null)
        {
            _messageService = messageService;
            _authHandler = authHandler;
            _traceLogger = traceLogger ?? new ConsoleTraceLogger(name);
            Address = name + "." + Guid.NewGuid().ToString("N");
            for (var i = 0; i < Math.Max(1, numberOfConsumers); i++)
            {
                new Thread(Consume) { IsBackground = true, Name = Address }.Start();
            }
            messageService.Add(this);
        }

        public string Address { get; }

        public void RegisterCallback(string messageName, Action<GenericMessage> callback) => _callbacks[messageName] = callback;

        internal bool Handles(string messageName) => _callbacks.ContainsKey(messageName);

        internal void Post(GenericMessage message) => _queue.Add(message);

        private void Consume()
        {
            foreach (var message in _queue.GetConsumingEnumerable())
            {
                if (_authHandler != null)
                {
                    message.AuthResult = _authHandler.Authenticate(message.Header?.ApiKey);
                }
                try
                {
                    if (_callbacks.TryGetValue(message.MessageName, out var callback))
                    {
                        callback(message);
                    }
                }
                catch (Exception e)
                {
                    _traceLogger.Error($"Error while handling {message.MessageName}: {e}");
                }
            }
        }

        public void Dispose()
        {
            _messageService.Remove(this);
            _queue.CompleteAdding();
        }
    }
}
