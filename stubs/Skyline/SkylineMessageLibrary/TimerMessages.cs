// Stand-in for the SystemLink platform (timer service and its messages); written from this project's callers.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages
{
    public enum TimerCallbackType
    {
        SingleFire,
        Periodic
    }

    /// <summary>
    /// Asks the timer service to send a <see cref="TimerCallbackResponseRoutedMessage"/> with the token to the
    /// sender's instance after the interval (and then at each interval when periodic).
    /// </summary>
    public class TimerRegisterCallbackRoutedMessage : GenericMessage
    {
        public TimerRegisterCallbackRoutedMessage()
        {
        }

        public TimerRegisterCallbackRoutedMessage(TimerCallbackType callbackType, double intervalMinutes, string token, bool persistent)
        {
            CallbackType = callbackType;
            IntervalMinutes = intervalMinutes;
            Token = token;
            Persistent = persistent;
        }

        public TimerCallbackType CallbackType { get; set; }
        public double IntervalMinutes { get; set; }
        public string Token { get; set; }

        /// <summary>
        /// Kept as sent; the stand-in keeps no timers across runs.
        /// </summary>
        public bool Persistent { get; set; }
    }

    public class TimerCallbackResponseRoutedMessage : GenericMessage
    {
        public string Token { get; set; }
    }

    public static class TimerMessageExtensions
    {
        public static TimerCallbackResponseRoutedMessage ToTimerCallbackResponseRoutedMessage(this GenericMessage generic) =>
            generic.ToMessage<TimerCallbackResponseRoutedMessage>();
    }

    /// <summary>
    /// The timer service stand-in, started by the bus.
    /// </summary>
    internal static class TimerService
    {
        private static readonly List<Timer> Timers = new List<Timer>();

        internal static void Start(MessageService messageService)
        {
            var subscriber = new MessageSubscriber(messageService, "Timer");
            subscriber.RegisterCallback(nameof(TimerRegisterCallbackRoutedMessage), generic =>
            {
                var register = generic.ToMessage<TimerRegisterCallbackRoutedMessage>();
                var interval = TimeSpan.FromMinutes(register.IntervalMinutes);
                var periodic = register.CallbackType == TimerCallbackType.Periodic;
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    var sent = messageService.Send(register.Header.ReplyTo, new TimerCallbackResponseRoutedMessage { Token = register.Token });
                    if (!sent || !periodic)
                    {
                        lock (Timers)
                        {
                            Timers.Remove(timer);
                        }
                        timer.Dispose();
                    }
                }, null, interval, periodic ? interval : Timeout.InfiniteTimeSpan);
                lock (Timers)
                {
                    Timers.Add(timer);
                }
            });
        }
    }
}
