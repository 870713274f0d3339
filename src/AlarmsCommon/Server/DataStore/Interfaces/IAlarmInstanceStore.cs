using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.Http.Responses;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.Alarms.Interfaces
{
    /// <summary>
    /// This interface defines the methods that the AlarmInstanceStore and
    /// its backing IPersistentAlarmInstanceStore needs to implement.
    /// </summary>
    public interface IAlarmInstanceStore:IDisposable
    {
        /// <summary>
        /// Create or update an alarm instance record that should already exist in the DB. Automatically sets the properties CreatedByUserId, CreatedByApiKey,
        /// LastModifiedByUserId, LastModifiedByApiKey, CreatedTimestamp, LastModifiedTimestamp, StateModifiedTimestamp.
        /// </summary>
        /// <param name="request">Alarm instance to request</param>
        /// <param name="authResult">Authentication result</param>
        /// <param name="apiKey">Keyname of api key</param>
        /// <returns>Alarm Instance CreateOrUpdate response</returns>
        AlarmInstanceCreateOrUpdateResponse CreateOrUpdate(AlarmInstanceCreateOrUpdateRequest request, AuthResult authResult, string apiKey);

        /// <summary>
        /// Acknowledge an alarm instance.
        /// </summary>
        /// <param name="request">Alarm id to acknowledge</param>
        /// <param name="authResult">Authentication result</param>
        /// <returns>Alarm acknowledge response</returns>
        AlarmInstanceAcknowledgeResponse Acknowledge(AlarmInstanceAcknowledgeRequest request, AuthResult authResult);

        /// <summary>
        /// Acknowledge an alarm instance or set of alarm instances using alarm instance ids.
        /// </summary>
        /// <param name="instanceIds">List of alarm instance ids to acknowledge.</param>
        /// <param name="forceClear">A boolean value indicating whether to acknowledge all alarm instances even if some alarm instance cannot be acknowledged due to
        /// not being in the user's data view.</param>
        /// <param name="notes">Alarm instance notes to add when acknowledging all alarm instances</param>
        /// <param name="user">User handle</param>
        /// <param name="authResult">Authentication result</param>
        ResultTuple<AcknowledgeByInstanceIdResponse> AcknowledgeByInstanceId(List<string> instanceIds, bool forceClear, List<AlarmNote> notes, string user, AuthResult authResult);

        /// <summary>
        /// Gets an Alarm instance query response based on query parameters
        /// </summary>
        /// <param name="request">Alarm id to request</param>
        /// <param name="authResult">Authentication result</param>
        /// <param name="apiKey">Keyname of api key </param>
        /// <returns>Alarm query response</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        AlarmInstanceGetResponse Get(AlarmInstanceGetRequest request, AuthResult authResult, string apiKey);

        /// <summary>
        /// Add notes to an alarm instance, using alarm instance Id.
        /// </summary>
        /// <param name="request">Alarm instance add notes request</param>
        /// <param name="authResult">Authentication result</param>
        /// <returns>Alarm add notes response</returns>
        AlarmInstanceAddNotesResponse AddNotes(AlarmInstanceAddNotesRequest request, AuthResult authResult);

        /// <summary>
        /// Query for history alarm instances based on query parameters. If both "AckState" and "ActiveState" are specified, the "AND" of the two states is used.
        /// If no state is specified, all alarms are retrieved.
        /// </summary>
        /// <param name="request">Alarm query request</param>
        /// <param name="authResult">Authentication result</param>
        /// <param name="apiKey">Keyname of api key</param>
        /// <returns>Alarm query response</returns>
        AlarmInstanceQueryResponse Query(AlarmInstanceQueryRequest request, AuthResult authResult, string apiKey);

        /// <summary>
        /// Delete an alarm instance from the database.
        /// </summary>
        /// <param name="request">Alarm id to request</param>
        /// <param name="authResult">Authentication result</param>
        /// <returns>Alarm delete response</returns>
        AlarmInstanceDeleteResponse Delete(AlarmInstanceDeleteRequest request, AuthResult authResult);

        /// <summary>
        /// Deletes all Alarm instances whose ConfiguredAtTimestamp is less than the request timestamp 
        /// </summary>
        /// <param name="request">Alarm Instance delete before request</param>
        /// <param name="authResult">Authentication result</param>
        /// <returns>Alarm Delete before response</returns>
        AlarmInstanceDeleteBeforeResponse DeleteBefore(AlarmInstanceDeleteBeforeRequest request, AuthResult authResult);

        /// <summary>
        /// Deletes alarm instances by instance id, given an AlarmInstanceDeleteByInstanceIdRequest
        /// and the caller's AuthResult. Unlike Delete, which returns a plain response, the result
        /// comes wrapped in a ResultTuple, the same shape AcknowledgeByInstanceId returns, so
        /// callers of either by-id operation read the outcome the same way.
        /// </summary>
        ResultTuple<DeleteByInstanceIdResponse> DeleteByInstanceId(AlarmInstanceDeleteByInstanceIdRequest request, AuthResult authResult);
        /// <summary>
        /// Expires alarm instances. No request and no AuthResult are passed in, so this call
        /// carries no caller identity and no selection criteria, and its outcome comes back only as
        /// the returned Error.
        /// </summary>
        Error ExpireInstances();
    }
}
