/*
 * Defines the error kinds that the alarm instance service reports. Each kind pairs a name, a
 * negative number, the HTTP status sent with it and a message format. The numbers run one after
 * another from -251500 to -251514. A "{0}" in a message is filled from the arguments of the Error
 * built from the code; for example, new Error(AlarmInstanceInstanceNotFound, "abc") formats to
 * "The alarm instance 'abc' was not found.". ErrorCode equality compares only the name and the
 * number, so the status and message play no part in matching a code.
 */
using System.Net;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.Alarms.Errors
{
    /// <summary>
    /// The errors of the alarm instance service.
    /// </summary>
    public static class ErrorCodes
    {
        public static readonly ErrorCode InvalidConfiguration = new ErrorCode("Alarms.InvalidConfiguration", -251500, HttpStatusCode.InternalServerError, "The alarm instance service is not configured correctly.");
        public static readonly ErrorCode AlarmInstanceDatabaseError = new ErrorCode("Alarms.DatabaseError", -251501, HttpStatusCode.InternalServerError, "An error occurred while accessing the alarm instance database.");
        public static readonly ErrorCode AlarmInstanceAlreadyAcknowledged = new ErrorCode("Alarms.InstanceAlreadyAcknowledged", -251502, HttpStatusCode.Conflict, "The alarm instance '{0}' is already acknowledged.");
        public static readonly ErrorCode AlarmInstanceAlreadyClear = new ErrorCode("Alarms.InstanceAlreadyClear", -251503, HttpStatusCode.Conflict, "The active alarm instance is already clear.");
        public static readonly ErrorCode AlarmInstanceAlreadyTriggered = new ErrorCode("Alarms.InstanceAlreadyTriggered", -251504, HttpStatusCode.Conflict, "The active alarm instance is already set at this severity level.");
        public static readonly ErrorCode AlarmInstanceStaleTransition = new ErrorCode("Alarms.StaleTransition", -251505, HttpStatusCode.Conflict, "The transition occurred before the most recent transition of the alarm instance.");
        public static readonly ErrorCode AlarmInstanceEmptyId = new ErrorCode("Alarms.EmptyId", -251506, HttpStatusCode.BadRequest, "The id must not be empty.");
        public static readonly ErrorCode AlarmInstanceInvalidInstanceId = new ErrorCode("Alarms.InvalidInstanceId", -251507, HttpStatusCode.BadRequest, "'{0}' is not a valid alarm instance id.");
        public static readonly ErrorCode AlarmInstanceInvalidSeverityLevel = new ErrorCode("Alarms.InvalidSeverityLevel", -251508, HttpStatusCode.BadRequest, "The severity level is not valid for the transition type: a SET needs a level of 0 or above, a CLEAR -1 or 0.");
        public static readonly ErrorCode MissingAlarmTransition = new ErrorCode("Alarms.MissingTransition", -251509, HttpStatusCode.BadRequest, "The request has no transition.");
        public static readonly ErrorCode AlarmInstanceEmptyFilterField = new ErrorCode("Alarms.EmptyFilterField", -251510, HttpStatusCode.BadRequest, "The filter field '{0}' must not be empty.");
        public static readonly ErrorCode AlarmInstanceNullFilterField = new ErrorCode("Alarms.NullFilterField", -251511, HttpStatusCode.BadRequest, "The filter field '{0}' must not be null.");
        public static readonly ErrorCode AlarmInstanceUserIsReadOnly = new ErrorCode("Alarms.NoteUserIsReadOnly", -251512, HttpStatusCode.BadRequest, "The user of a note is read-only: it is set to the requesting user.");
        public static readonly ErrorCode AlarmInstanceInstanceNotFound = new ErrorCode("Alarms.InstanceNotFound", -251513, HttpStatusCode.NotFound, "The alarm instance '{0}' was not found.");
        public static readonly ErrorCode AlarmInstanceNoActiveInstanceExists = new ErrorCode("Alarms.NoActiveInstance", -251514, HttpStatusCode.NotFound, "The alarm has no active instance.");
    }
}
