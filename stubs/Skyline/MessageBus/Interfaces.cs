// Stand-in for the SystemLink platform (message bus library); written from this project's callers.
namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);
        void Error(string message);
        void Error(Error error);
        void Log(TracePoint tracePoint, string message);
    }

    public interface IAmqpServiceCommunicator
    {
        void PublishBroadcast(GenericMessage message);

        /// <summary>
        /// Sends a request and waits for its response; null when none comes in time.
        /// </summary>
        GenericMessage PublishRequest(GenericMessage request);
    }
}
