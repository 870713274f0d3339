/*
 * Request and response pairs for the message bus that delete alarm instances in four ways: by
 * alarm id, by alarm id with a cutoff time, by instance id, and by running the expiration of old
 * inactive instances at once. Each response derives from GenericMessage and hands the request and
 * an error to the base constructor. Of these responses, only the by-instance-id response carries
 * results, split into deleted and failed id lists. The parameterless constructors let a message be
 * created with no arguments and then filled through its setters.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.Alarms.AlarmInstanceMessages
{
    public class AlarmInstanceDeleteRequest : GenericMessage
    {
        public AlarmInstanceDeleteRequest()
        {
        }

        /// <summary>
        /// The list is stored as given, not copied, so later changes to the caller's list show
        /// through the request.
        /// </summary>
        public AlarmInstanceDeleteRequest(List<string> alarmIds)
        {
            AlarmIds = alarmIds;
        }

        public List<string> AlarmIds { get; set; }
    }

    public class AlarmInstanceDeleteResponse : GenericMessage
    {
        public AlarmInstanceDeleteResponse()
        {
        }

        /// <summary>
        /// The error defaults to null, so a success reply can be built from the request alone.
        /// </summary>
        public AlarmInstanceDeleteResponse(GenericMessage request, Error error = null) : base(request, error)
        {
        }
    }

    /// <summary>
    /// Deletes the instances of the alarms that occurred before <see cref="OccurredAt"/>.
    /// </summary>
    public class AlarmInstanceDeleteBeforeRequest : GenericMessage
    {
        public AlarmInstanceDeleteBeforeRequest()
        {
        }

        public AlarmInstanceDeleteBeforeRequest(List<string> alarmIds, DateTime occurredAt)
        {
            // These are alarm ids, not instance ids; the time narrows which of those alarms'
            // instances are meant.
            AlarmIds = alarmIds;
            OccurredAt = occurredAt;
        }

        public List<string> AlarmIds { get; set; }
        public DateTime OccurredAt { get; set; }
    }

    public class AlarmInstanceDeleteBeforeResponse : GenericMessage
    {
        public AlarmInstanceDeleteBeforeResponse()
        {
        }

        public AlarmInstanceDeleteBeforeResponse(GenericMessage request, Error error = null) : base(request, error)
        {
        }
    }

    public class AlarmInstanceDeleteByInstanceIdRequest : GenericMessage
    {
        public AlarmInstanceDeleteByInstanceIdRequest()
        {
        }

        public AlarmInstanceDeleteByInstanceIdRequest(List<string> instanceIds)
        {
            InstanceIds = instanceIds;
        }

        public List<string> InstanceIds { get; set; }
    }

    public class AlarmInstanceDeleteByInstanceIdResponse : GenericMessage
    {
        public AlarmInstanceDeleteByInstanceIdResponse()
        {
        }

        /// <summary>
        /// Failure form: the error is required here, and Deleted and Failed stay null.
        /// </summary>
        public AlarmInstanceDeleteByInstanceIdResponse(GenericMessage request, Error error) : base(request, error)
        {
        }

        /// <summary>
        /// Success form: the base gets only the request, and the two id lists are stored as given.
        /// </summary>
        public AlarmInstanceDeleteByInstanceIdResponse(GenericMessage request, List<string> deleted, List<string> failed) : base(request)
        {
            Deleted = deleted;
            Failed = failed;
        }

        public List<string> Deleted { get; set; }
        public List<string> Failed { get; set; }
    }

    /// <summary>
    /// Deletes the inactive instances older than the retention period now instead of at the next timer callback.
    /// </summary>
    public class AlarmInstanceTriggerInstanceExpirationRequest : GenericMessage
    {
    }

    public class AlarmInstanceTriggerInstanceExpirationResponse : GenericMessage
    {
        public AlarmInstanceTriggerInstanceExpirationResponse()
        {
        }

        /// <summary>
        /// The error defaults to null, as in the other delete responses, so a success reply needs
        /// only the request.
        /// </summary>
        public AlarmInstanceTriggerInstanceExpirationResponse(GenericMessage request, Error error = null) : base(request, error)
        {
        }
    }
}
