// Stand-in for the SystemLink platform (message bus library); written from this project's callers.
using System;
using System.Text;
using NationalInstruments.Skyline.MessageBus.Auth;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Routing information of a message.
    /// </summary>
    public class MessageHeader
    {
        public string ApiKey { get; set; }
        public string CorrelationId { get; set; }
        public string ReplyTo { get; set; }
    }

    /// <summary>
    /// A message on the bus: its name, header and JSON body. Typed messages derive from it; their own
    /// public properties (and Error) are the body.
    /// </summary>
    public class GenericMessage
    {
        public GenericMessage()
        {
            MessageName = GetType().Name;
            Header = new MessageHeader { CorrelationId = Guid.NewGuid().ToString() };
        }

        /// <summary>
        /// Starts a response to <paramref name="request"/>: the response goes back to whoever waits for it.
        /// </summary>
        protected GenericMessage(GenericMessage request, Error error = null) : this()
        {
            Header.CorrelationId = request?.Header?.CorrelationId ?? Header.CorrelationId;
            Header.ReplyTo = request?.Header?.ReplyTo;
            Error = error;
        }

        [JsonIgnore]
        public string MessageName { get; set; }

        [JsonIgnore]
        public MessageHeader Header { get; set; }

        [JsonIgnore]
        public byte[] BodyBytes { get; set; }

        [JsonIgnore]
        public AuthResult AuthResult { get; set; }

        public Error Error { get; set; }

        [JsonIgnore]
        public bool HasError => Error != null;

        /// <summary>
        /// The message as it travels: a generic message whose body is this message's JSON.
        /// </summary>
        public GenericMessage ToGenericMessage()
        {
            if (GetType() == typeof(GenericMessage))
            {
                return this;
            }
            return new GenericMessage
            {
                MessageName = MessageName,
                Header = Header,
                AuthResult = AuthResult,
                BodyBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)),
                Error = Error
            };
        }

        /// <summary>
        /// Reads the body as <typeparamref name="T"/>; null when it is not one.
        /// </summary>
        public T ToMessage<T>() where T : GenericMessage
        {
            if (this is T typed)
            {
                return typed;
            }
            T message;
            try
            {
                message = BodyBytes == null ? null : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(BodyBytes));
            }
            catch (JsonException)
            {
                return null;
            }
            if (message != null)
            {
                message.Header = Header;
                message.AuthResult = AuthResult;
                message.BodyBytes = BodyBytes;
            }
            return message;
        }
    }
}
