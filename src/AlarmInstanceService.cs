/*
 * Hosts the alarm instance service. Requests arrive either as typed message-bus messages or as
 * HTTP requests wrapped in a message, and each one becomes a call on the alarm instance store
 * whose answer is published back. Every bus callback passes through TimeRoute, and HTTP messages
 * go to a router that picks a HandleHttp method by method and path. Create-or-update work from
 * both paths goes through one buffer linked to a single-threaded consumer, so those requests run
 * one at a time in arrival order; the HTTP path waits on each task's completion source for its
 * result. The store exists only after TrySetConfiguration succeeds, which also registers the
 * timers that drive expiration of inactive instances, and Dispose drains the create-or-update
 * pipeline before releasing the store.
 */
using MongoDB.Driver;
using MongoDB.Driver.Core.Events;
using Newtonsoft.Json;
using NationalInstruments.Internal;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.Alarms.DataObjects;
using NationalInstruments.Skyline.Alarms.Errors;
using NationalInstruments.Skyline.Alarms.Interfaces;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.SkylineUtilities.Http.Models;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using NationalInstruments.Web.ServerConfiguration.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using ALMessages = NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using AlarmNote = NationalInstruments.Skyline.Alarms.DataObjects.AlarmNote;

namespace NationalInstruments.Skyline.Alarms
{
    /// <summary>
    /// Service for providing alarm store functionality
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-ai")]
    public class AlarmInstanceService : ManagedServiceBase
    {

        /// <summary>
        /// Name of service
        /// </summary>
        public const string Name = "AlarmInstance";

        /// <summary>
        /// Built in the constructor with every HTTP path this service serves; HandleHttpRequest is
        /// the only place it is consulted.
        /// </summary>
        private readonly HttpRouter _httpRouter;

        /// <summary>
        /// When this trace point is disabled, TimeRoute runs handlers without creating a stopwatch.
        /// </summary>
        private readonly TracePoint _tracePerformanceInfo;

        /// <summary>
        /// Handed to the store when TrySetConfiguration builds it.
        /// </summary>
        private readonly TracePoint _traceDebug;

        /// <summary>
        /// Cancelled and then disposed in Dispose, after the create-or-update pipeline has drained.
        /// </summary>
        private readonly CancellationTokenSource _cancellation;

        /// <summary>
        /// The expiration exemption keyword.
        /// </summary>
        public const string ExpirationExemptionKeyword = "nialarminstancePermanent";

        /// <summary>
        /// One value sets three things: the bus work-consumer count in the builder, the consumer
        /// block's maximum parallelism, and the router setting. With 1, create-or-update tasks are
        /// processed strictly one after another, in the order they were posted.
        /// </summary>
        private const int NumberOfWorkConsumers = 1;

        /// <summary>
        /// Length of the repeating expiration timer. TrySetConfiguration converts it to minutes, so
        /// 1 day becomes 1440.
        /// </summary>
        private const int InstanceExpirationPeriodInDays = 1;
        /// <summary>
        /// Evaluates to "AlarmInstance.InstanceExpiration". Both expiration timers are registered
        /// with this token, and HandleTimerCallbackResponse compares incoming callback tokens
        /// against it.
        /// </summary>
        private const string InstanceExpirationToken = Name + ".InstanceExpiration";

        /// <summary>
        /// Shared entry queue for create-or-update work from both the bus handler and the HTTP
        /// handler. It is linked to _consumer with completion propagation, so completing this queue
        /// lets buffered tasks drain into the consumer before the consumer itself completes.
        /// </summary>
        private readonly BufferBlock<CreateOrUpdateTask> _createOrUpdateQueue;

        /// <summary>
        /// Each queued task goes through ProcessAndContinueOnFault. That wrapper never lets an
        /// exception escape, because a throw would fault this block and it would accept no further
        /// tasks.
        /// </summary>
        private readonly ActionBlock<CreateOrUpdateTask> _consumer;

        /// <summary>
        /// Host settings for this service: the configuration section named after the service is
        /// requested, and incoming work messages are authenticated through an API-key handler.
        /// </summary>
        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name)
            {
                NumberOfWorkConsumers = NumberOfWorkConsumers,
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { Name },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = (traceLoggerProvider) =>
                        new ApiKeyAuthHandler(traceLoggerProvider)
                }
            };
        }

        private readonly WebServerLinkGenerator _linkGenerator;
        private readonly IUserServicesFacadeFactory _userServicesFacadeFactory;
        /// <summary>
        /// Stays null until TrySetConfiguration succeeds, which is why Dispose uses a
        /// null-conditional call on it.
        /// </summary>
        private IAlarmInstanceStore _alarmStore;

        /// <summary>
        /// Set at the end of managed cleanup so that a second Dispose call skips the drain and
        /// release steps.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmInstanceService"/> class.
        /// </summary>
        /// <param name="shutdownEvent">The shutdown event.</param>
        [ImportingConstructor]
        public AlarmInstanceService([Import]ManualResetEvent shutdownEvent) : base(GetServiceBuilder(), shutdownEvent)
        {
            _tracePerformanceInfo = TraceLogger.MakeTracePoint("Performance");
            _traceDebug = TraceLogger.MakeTracePoint("Debug");

            _cancellation = new CancellationTokenSource();

            _linkGenerator = new WebServerLinkGenerator();
            _userServicesFacadeFactory = new UserServicesFacadeFactory(TraceLogger);

            // The buffer has no capacity limit set, and the consumer's parallelism is capped at
            // NumberOfWorkConsumers.
            _createOrUpdateQueue = new BufferBlock<CreateOrUpdateTask>();
            var consumerOptions = new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = NumberOfWorkConsumers };
            _consumer = new ActionBlock<CreateOrUpdateTask>(
                task =>
                {
                    ProcessAndContinueOnFault(task);
                }, consumerOptions);
            // With PropagateCompletion, Dispose can complete the buffer and the consumer will
            // finish once every buffered task has been handed over.
            _createOrUpdateQueue.LinkTo(_consumer, new DataflowLinkOptions { PropagateCompletion = true });

            // Each bus message type maps to exactly one handler, and each handler is wrapped in
            // TimeRoute so its duration can be traced. All HTTP traffic shares the HttpRequest
            // callback and is dispatched later by _httpRouter.
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceQueryServiceStatsRequest), message => TimeRoute(HandleQueryServiceStats, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceCreateOrUpdateRequest), message => TimeRoute(HandleAmqpCreateOrUpdate, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceAcknowledgeRequest), message => TimeRoute(HandleAcknowledge, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceGetRequest), message => TimeRoute(HandleGet, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceAddNotesRequest), message => TimeRoute(HandleAddNotes, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceQueryRequest), message => TimeRoute(HandleQuery, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceDeleteRequest), message => TimeRoute(HandleDelete, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceDeleteBeforeRequest), message => TimeRoute(HandleDeleteBefore, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceDeleteByInstanceIdRequest), message => TimeRoute(HandleDeleteByInstanceId, message));
            RegisterWorkSubscriberCallback(typeof(AlarmInstanceTriggerInstanceExpirationRequest), message => TimeRoute(HandleTriggerInstanceExpiration, message));
            RegisterWorkSubscriberCallback(typeof(HttpRequest), message => TimeRoute(HandleHttpRequest, message));
            // Timer callbacks are registered on the instance subscriber, unlike the work requests
            // above. They drive instance expiration.
            RegisterInstanceSubscriberCallback(typeof(TimerCallbackResponseRoutedMessage), message => TimeRoute(HandleTimerCallbackResponse, message));
            _httpRouter = new HttpRouter(TraceLogger, NumberOfWorkConsumers);
            // The root and version discovery routes use AddRoute, and their handlers take no
            // AuthResult. Every other route uses AddRouteAuth, and its handler receives the
            // AuthResult.
            _httpRouter.AddRoute(HttpMethod.GET, "nialarm", HandleHttpRootGet);
            _httpRouter.AddRoute(HttpMethod.GET, "nialarm/v{version}", HandleHttpVersionGet);

            // This path has a fixed v1 segment, unlike the templated {version} paths that follow.
            _httpRouter.AddRouteAuth(HttpMethod.GET, "nialarm/v1/can-write", HandleHttpCanWrite);
            
            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/instances", HandleHttpCreateOrUpdate);

            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/query-instances", HandleHttpQuery);

            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/acknowledge-instances", HandleHttpAcknowledge);

            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/acknowledge-instances-by-instance-id", HandleHttpAcknowledgeByInstanceIds);

            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/delete-instances", HandleHttpDelete);

            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/delete-instances-before", HandleHttpDeleteBefore);

            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/delete-instances-by-instance-id", HandleHttpDeleteByInstanceIds);

            // The {id} segment is read back in the handlers through
            // UriTemplateMatch.BoundVariables["id"].
            _httpRouter.AddRouteAuth(HttpMethod.GET, "nialarm/v{version}/instances/{id}", HandleHttpGet);

            _httpRouter.AddRouteAuth(HttpMethod.DELETE, "nialarm/v{version}/instances/{id}", HandleHttpDeleteByInstanceId);

            _httpRouter.AddRouteAuth(HttpMethod.POST, "nialarm/v{version}/instances/{id}/notes", HandleHttpAddNotes);

            Initialize();
        }

        /// <summary>
        /// Applies the service configuration and creates the alarm instance store.
        /// </summary>
        /// <param name="sections">The configuration message Sections.</param>
        /// <returns>The error that occurred, or null on success.</returns>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            // A missing section is fatal. The method logs, returns InvalidConfiguration, registers
            // no timers and leaves the store unset.
            Dictionary<string, string> configSection = ConfigurationManagerService.GetSection(sections, Name);
            if (configSection == null)
            {
                TraceLogger.Error("Alarm Instance Configuration Missing. Please check AlarmInstance.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }
            // Expiration is enabled by default when the key is absent.
            bool inactiveInstanceExpirationEnabled = ConfigurationManagerService.GetValue(configSection, "InactiveInstanceExpirationEnabled", true);

            if (inactiveInstanceExpirationEnabled)
            {
                // Two timers share the same token. The periodic one fires every
                // InstanceExpirationPeriodInDays expressed in minutes (1 day gives 1440). The
                // single-fire one is passed 5 in the same parameter position, so a first
                // expiration pass runs long before a full period has elapsed.
                PublishRoutedMessage(new TimerRegisterCallbackRoutedMessage(TimerCallbackType.Periodic, TimeSpan.FromDays(InstanceExpirationPeriodInDays).TotalMinutes, InstanceExpirationToken, false));
                PublishRoutedMessage(new TimerRegisterCallbackRoutedMessage(TimerCallbackType.SingleFire, 5, InstanceExpirationToken, false));
            }

            // Defaults to 30 when the key is absent. The value becomes TimeSpan.FromDays(30) for
            // the Mongo store.
            var instanceRetentionDays = ConfigurationManagerService.GetValue(configSection, "InactiveInstanceRetentionDays", 30);

            // Only SkylineException is turned into a returned Error; any other exception
            // propagates to the caller. If construction fails, _alarmStore keeps its previous
            // value.
            try
            {
                var userServicesFacade = _userServicesFacadeFactory.CreateWithLongWaitAndRetryPolicy();
                MongoAlarmDataStore alarmsStore = new MongoAlarmDataStore(configSection, userServicesFacade, TraceLogger, TimeSpan.FromDays(instanceRetentionDays));
                var serviceCommunicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
                // The store wraps the Mongo data store and gets the bus subscribers and message
                // service through the communicator.
                _alarmStore = new AlarmInstanceStore(alarmsStore, TraceLogger, _traceDebug, serviceCommunicator, _linkGenerator);
            }
            catch (SkylineException ex)
            {
                return ex.Error;
            }

            return null;
        }

        /// <summary>
        /// Runs one handler and, only when performance tracing is enabled, logs the message name
        /// with the elapsed milliseconds.
        /// </summary>
        private void TimeRoute(Action<GenericMessage> action, GenericMessage generic)
        {
            if (_tracePerformanceInfo.IsEnabled)
            {
                var sw = new Stopwatch();
                sw.Start();

                // The measured time includes the handler's own PublishResponse call, because every
                // handler publishes its reply before returning.
                action(generic);

                sw.Stop();
                TraceLogger.Log(_tracePerformanceInfo, $"Processed {generic.MessageName} in {sw.ElapsedMilliseconds} ms");
            }
            else
            {
                action(generic);
            }
        }

        //This method only acts an amqp handler for createOrUpdate requests and schedules the task to be processed.
        private void HandleAmqpCreateOrUpdate(GenericMessage generic)
        {
            //Adds message to queue for async task processing.
            _createOrUpdateQueue.Post(new CreateOrUpdateTask(generic.ToAlarmInstanceCreateOrUpdateRequest(), generic.AuthResult, generic.Header.ApiKey, true));
        }

        /// <summary>
        /// Runs one create-or-update task and logs any failure together with the request body
        /// decoded as UTF-8, or "null" when there is no body.
        /// </summary>
        private void ProcessAndContinueOnFault(CreateOrUpdateTask task)
        {
            try
            {
                HandleCreateOrUpdate(task);
            }
            catch (Exception e)
            {
                string rawRequest = "null";
                var requestBytes = task?.Request?.BodyBytes;
                if (requestBytes != null)
                {
                    // A nested try means a failure while decoding the body only replaces the
                    // logged body text; it never escapes the wrapper.
                    try
                    {
                        rawRequest = Encoding.UTF8.GetString(requestBytes);
                    }
                    catch (Exception ex)
                    {
                        rawRequest = "Unable to deserialize request for logging. Error: " + ex.ToString();
                    }
                }

                TraceLogger.Error("Error when handling new alarm transitions in the background: " + e.ToString() + "\nRequest: " + rawRequest);
            }
            //If we throw, then the action block will fault and stop the processing of all future requests coming in since we've linked with propagation.
        }

        //This method processes the create or update requests, publishes the response if needed and completes the tasks.
        private void HandleCreateOrUpdate(CreateOrUpdateTask task)
        {
            try
            {
                AlarmInstanceCreateOrUpdateResponse response = _alarmStore.CreateOrUpdate(task.Request, task.AuthResult, task.ApiKey);
                // The result is set before the bus publish, so a waiting HTTP caller gets the
                // response independently of publishing.
                task.TaskCompletionSource.SetResult(response);
                if (task.RespondToRequest)
                {
                    PublishResponse(response);
                }
            }
            catch (SkylineException skyEx)
            {
                // When the exception carries no Error, Unknown is used, so the response always has
                // an error attached.
                var errorResponse = new AlarmInstanceCreateOrUpdateResponse(task.Request, skyEx.Error ?? new Error(ErrorCode.Unknown));
                // TrySetResult is used because the success path may already have set the result
                // before the exception occurred.
                task.TaskCompletionSource.TrySetResult(errorResponse);
                if (task.RespondToRequest)
                {
                    PublishResponse(errorResponse);
                }
                // The rethrow lets ProcessAndContinueOnFault log the failure; any waiting caller
                // already holds the error response.
                throw;
            }
            catch (Exception)
            {
                var errorResponse = new AlarmInstanceCreateOrUpdateResponse(task.Request, new Error(ErrorCode.Unknown));
                task.TaskCompletionSource.TrySetResult(errorResponse);
                if (task.RespondToRequest)
                {
                    PublishResponse(errorResponse);
                }
                throw;
            }
        }

        /// <summary>
        /// A request that converts always gets a NotSupported reply, since the store is never
        /// called here.
        /// </summary>
        private void HandleQueryServiceStats(GenericMessage generic)
        {
            AlarmInstanceQueryServiceStatsRequest request = generic.ToAlarmInstanceQueryServiceStatsRequest();
            if (request == null)
            {
                // When conversion fails, the error reply is built from the raw generic message, so
                // the sender still receives an answer.
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceQueryServiceStats.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceQueryServiceStatsResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            AlarmInstanceQueryServiceStatsResponse response = new AlarmInstanceQueryServiceStatsResponse(request, new Error(SkylineErrorCodes.NotSupported));
            PublishResponse(response);
        }

        /// <summary>
        /// Same pattern as the other bus handlers: convert, reply with InternalServiceError if
        /// conversion fails, otherwise call the store with the request's own AuthResult and publish
        /// its response unchanged.
        /// </summary>
        private void HandleAcknowledge(GenericMessage generic)
        {
            AlarmInstanceAcknowledgeRequest request = generic.ToAlarmInstanceAcknowledgeRequest();
            if (request == null)
            {
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceAcknowledgeRequest.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceAcknowledgeResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            AlarmInstanceAcknowledgeResponse response = _alarmStore.Acknowledge(request, request.AuthResult);
            PublishResponse(response);
        }

        private void HandleGet(GenericMessage generic)
        {
            AlarmInstanceGetRequest request = generic.ToAlarmInstanceGetRequest();
            if (request == null)
            {
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceGetRequest.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceGetResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            // Get and Query also pass the API key from the message header. Acknowledge, AddNotes
            // and the delete calls pass only the AuthResult.
            AlarmInstanceGetResponse response = _alarmStore.Get(request, request.AuthResult, request.Header.ApiKey);
            PublishResponse(response);
        }

        private void HandleAddNotes(GenericMessage generic)
        {
            AlarmInstanceAddNotesRequest request = generic.ToAlarmInstanceAddNotesRequest();
            if (request == null)
            {
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceAddNotesRequest.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceAddNotesResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            AlarmInstanceAddNotesResponse response = _alarmStore.AddNotes(request, request.AuthResult);
            PublishResponse(response);
        }

        private void HandleQuery(GenericMessage generic)
        {
            AlarmInstanceQueryRequest request = generic.ToAlarmInstanceQueryRequest();
            if (request == null)
            {
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceSearchRequest.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceQueryResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            // The query response from the store is published as it is.
            AlarmInstanceQueryResponse response = _alarmStore.Query(request, request.AuthResult, request.Header.ApiKey);
            PublishResponse(response);
        }

        private void HandleDelete(GenericMessage generic)
        {
            AlarmInstanceDeleteRequest request = generic.ToAlarmInstanceDeleteRequest();
            if (request == null)
            {
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceDeleteRequest.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceDeleteResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            AlarmInstanceDeleteResponse response = _alarmStore.Delete(request, request.AuthResult);
            PublishResponse(response);
        }

        private void HandleDeleteBefore(GenericMessage generic)
        {
            AlarmInstanceDeleteBeforeRequest request = generic.ToAlarmInstanceDeleteBeforeRequest();
            if (request == null)
            {
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceDeleteBeforeRequest.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceDeleteBeforeResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            // The store's response is published as it is; no reshaping happens on the bus path.
            AlarmInstanceDeleteBeforeResponse response = _alarmStore.DeleteBefore(request, request.AuthResult);
            PublishResponse(response);
        }

        private void HandleDeleteByInstanceId(GenericMessage generic)
        {
            AlarmInstanceDeleteByInstanceIdRequest request = generic.ToAlarmInstanceDeleteByInstanceIdRequest();
            if (request == null)
            {
                TraceLogger.Error("Received request that could not be converted to AlarmInstanceDeleteByInstanceIdRequest.  Message contents may be in incorrect format.");
                PublishResponse(new AlarmInstanceDeleteByInstanceIdResponse(generic, new Error(SkylineErrorCodes.InternalServiceError)));
                return;
            }

            // The store returns a result wrapper rather than a bus response. It is repacked here
            // either as an error reply or as the lists of deleted and failed instances.
            var response = _alarmStore.DeleteByInstanceId(request, request.AuthResult);
            PublishResponse(response.HasError
                ? new AlarmInstanceDeleteByInstanceIdResponse(request, response.Error)
                : new AlarmInstanceDeleteByInstanceIdResponse(request, response.Result.Deleted, response.Result.Failed));
        }

        /// <summary>
        /// Triggers expiration on demand; this is the same store call the expiration timer makes.
        /// </summary>
        private void HandleTriggerInstanceExpiration(GenericMessage generic)
        {
            // A null error means success. Either way the reply is built from the generic message,
            // since this request is never converted to a typed form.
            var error = _alarmStore.ExpireInstances();
            if (error != null)
            {
                PublishResponse(new AlarmInstanceTriggerInstanceExpirationResponse(generic, error));
                return;
            }
            PublishResponse(new AlarmInstanceTriggerInstanceExpirationResponse(generic));
        }

        /// <summary>
        /// Runs expiration only for callbacks carrying InstanceExpirationToken. Errors are logged
        /// rather than returned, because no client is waiting on a timer callback.
        /// </summary>
        private void HandleTimerCallbackResponse(GenericMessage generic)
        {
            var timerResponse = generic.ToTimerCallbackResponseRoutedMessage();
            if (timerResponse.Token == InstanceExpirationToken)
            {
                var error = _alarmStore.ExpireInstances();

                if (error != null)
                {
                    TraceLogger.Error($"Error while expiring alarm instances: {error}");
                }
            }
            // The callback is answered for every token, matching or not.
            PublishGenericResponse(timerResponse);
        }

        /// <summary>
        /// The router chooses the HandleHttp method by method and path, and its HttpResponse is
        /// published back on the bus as the reply.
        /// </summary>
        private void HandleHttpRequest(GenericMessage generic)
        {
            HttpRequest request = generic.ToHttpRequest();
            HttpResponse response = _httpRouter.ExecuteRoute(request);

            PublishResponse(response);
        }

        /// <summary>
        /// Reports the assembly file version and lists v1 as the only available API version.
        /// </summary>
        private static HttpResponse HandleHttpRootGet(HttpRequest request, RouteMatch routeMatch)
        {
            var rootResponse = new RootEndpointResponse
            {
                Version = NIAssemblyInfo.FileVersion,
                VersionDictionary = new Dictionary<string, object>
                {
                    { "v1", new Http.V1Operations() }
                }
            };
            return HttpUtility.CreateHttpResponse(request, rootResponse);
        }

        /// <summary>
        /// Returns a response with no body and makes no store call.
        /// </summary>
        private HttpResponse HandleHttpCanWrite(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            return HttpUtility.CreateHttpResponse(request);
        }

        /// <summary>
        /// Only version 1 exists. For example, a request to "nialarm/v2" returns 404 Not Found.
        /// </summary>
        private HttpResponse HandleHttpVersionGet(HttpRequest request, RouteMatch routeMatch)
        {
            if (routeMatch.Version != 1)
            {
                return HttpUtility.CreateHttpResponse(request, System.Net.HttpStatusCode.NotFound);
            }
            return HttpUtility.CreateHttpResponse(request, new Http.V1Operations());
        }

        /// <summary>
        /// The body is deserialized and converted to the bus request type. The caller's API key is
        /// copied onto that request's header, and the task is queued with RespondToRequest false so
        /// the reply goes out over HTTP instead of the bus.
        /// </summary>
        private HttpResponse HandleHttpCreateOrUpdate(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.CreateOrUpdateRequest>(request);
            if (deserializeRequest.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error);
            }

            var createOrUpdateRequest = deserializeRequest.Result.ToAmqpAlarmInstanceCreateOrUpdateRequest();
            createOrUpdateRequest.Header.ApiKey = request.Header.ApiKey;

            CreateOrUpdateTask task = new CreateOrUpdateTask(createOrUpdateRequest, authResult, request.Header.ApiKey, false);
            _createOrUpdateQueue.Post(task);
            // Task.Result blocks this thread until the consumer reaches this task.
            // HandleCreateOrUpdate sets the result on every path, so the wait ends even when the
            // store throws.
            var response = task.TaskCompletionSource.Task.Result;
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }
            return HttpUtility.CreateHttpResponse(request, new Http.Responses.CreateOrUpdateResponse(response));
        }

        private HttpResponse HandleHttpQuery(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.QueryRequest>(request);
            if (deserializeRequest.HasError)
            {
                // This is the one deserialization failure that passes an explicit BadRequest
                // status; the other handlers pass only the error.
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error, System.Net.HttpStatusCode.BadRequest);
            }

            var response = _alarmStore.Query(deserializeRequest.Result.ToAlarmInstanceQueryRequest(), authResult, request.Header.ApiKey);
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }
            return HttpUtility.CreateHttpResponse(request, new Http.Responses.QueryResponse(response));
        }

        private HttpResponse HandleHttpAcknowledge(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.AcknowledgeRequest>(request);
            if (deserializeRequest.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error);
            }

            // Client-supplied notes may not name a user. The user id is taken from authResult
            // instead and is null when the authentication result has no user.
            var notesError = ValidateNotesHaveEmptyUsers(deserializeRequest.Result.Notes);
            if (notesError != null)
            {
                return HttpUtility.CreateHttpResponse(request, notesError);
            }

            var response = _alarmStore.Acknowledge(deserializeRequest.Result.ToAmqpAcknowledgeRequest(authResult.User?.Id), authResult);

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }
            return HttpUtility.CreateHttpResponse(request, new Http.Responses.AcknowledgeResponse(response));
        }

        private HttpResponse HandleHttpAcknowledgeByInstanceIds(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.AcknowledgeByInstanceIdsRequest>(request);
            if (deserializeRequest.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error);
            }

            var body = deserializeRequest.Result;
            var notesError = ValidateNotesHaveEmptyUsers(body.Notes);
            if (notesError != null)
            {
                return HttpUtility.CreateHttpResponse(request, notesError);
            }

            // One requestor id is used both for the converted notes and for the acknowledgement
            // itself.
            var requestorId = authResult.User?.Id;

            var response = _alarmStore.AcknowledgeByInstanceId(
                body.InstanceIds,
                body.ForceClear,
                body.ToAmqpNotes(requestorId),
                requestorId,
                authResult);

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // The store's result object is returned as the response body without a separate
            // response model.
            return HttpUtility.CreateHttpResponse(request, response.Result);
        }

        private HttpResponse HandleHttpDelete(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.DeleteRequest>(request);
            if (deserializeRequest.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error);
            }

            // When the delete succeeds, 204 No Content is returned with no body.
            var response = _alarmStore.Delete(deserializeRequest.Result.ToAmqpDeleteRequest(), authResult);

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }
            return HttpUtility.CreateHttpResponse(request, System.Net.HttpStatusCode.NoContent);
        }

        private HttpResponse HandleHttpDeleteBefore(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.DeleteBeforeRequest>(request);
            if (deserializeRequest.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error);
            }

            // Like HandleHttpDelete, a successful delete-before returns 204 No Content.
            var response = _alarmStore.DeleteBefore(deserializeRequest.Result.ToAmqpDeleteBeforeRequest(), authResult);

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }
            return HttpUtility.CreateHttpResponse(request, System.Net.HttpStatusCode.NoContent);
        }

        private HttpResponse HandleHttpDeleteByInstanceIds(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.DeleteByInstanceIdsRequest>(request);
            if (deserializeRequest.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error);
            }

            // An error on the wrapper means the whole call failed. Per-instance failures are
            // reported separately in Result.Failed.
            var response = _alarmStore.DeleteByInstanceId(deserializeRequest.Result.ToAmqpDeleteByInstanceIdRequest(), authResult);
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            if (response.Result.Failed.Count == 0)
            {
                // All instances successfully deleted, empty response.
                return HttpUtility.CreateHttpResponse(request);
            }
            // Some instances failed to be deleted, respond with the failed instances along with their errors.
            return HttpUtility.CreateHttpResponse(request, response.Result);
        }

        private HttpResponse HandleHttpGet(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // The id comes from the URL path, not from a request body; no body is read for this
            // route.
            string id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var response = _alarmStore.Get(new AlarmInstanceGetRequest(id), authResult, request.Header.ApiKey);

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }
            // The stored instance is mapped into the HTTP model before it is serialized.
            return HttpUtility.CreateHttpResponse(request, new Http.Models.AlarmInstance(response.Instance));
        }

        private HttpResponse HandleHttpDeleteByInstanceId(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            string id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            // The single id is wrapped in a one-element list so the batch delete can be reused.
            var response = _alarmStore.DeleteByInstanceId(new AlarmInstanceDeleteByInstanceIdRequest(new List<string>() { id }), authResult);
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // A failure for the lone id shows up in Result.Error. Its first inner error is
            // preferred so the client sees the specific cause; when there are no inner errors, the
            // aggregate error is returned.
            if (response.Result.Error != null)
            {
                var errorResponse = response.Result.Error.InnerErrors?.FirstOrDefault() ?? response.Result.Error;
                return HttpUtility.CreateHttpResponse(request, errorResponse);
            }

            return HttpUtility.CreateHttpResponse(request, System.Net.HttpStatusCode.NoContent);
        }

        private HttpResponse HandleHttpAddNotes(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeRequest = HttpUtility.DeserializeRequest<Http.Requests.AddNotesRequest>(request);
            if (deserializeRequest.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeRequest.Error);
            }

            var notesError = ValidateNotesHaveEmptyUsers(deserializeRequest.Result.Notes);
            if (notesError != null)
            {
                return HttpUtility.CreateHttpResponse(request, notesError);
            }

            // The instance id comes from the URL path, and the note author comes from authResult.
            string id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var response = _alarmStore.AddNotes(deserializeRequest.Result.ToAmqpAddNotesRequest(id, authResult.User?.Id), authResult);
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }
            return HttpUtility.CreateHttpResponse(request, System.Net.HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns AlarmInstanceUserIsReadOnly at the first note whose User is non-empty, and null
        /// otherwise. A null list, null notes, and null or empty users all pass. For example, users
        /// "" then "x" fail on the second note.
        /// </summary>
        private Error ValidateNotesHaveEmptyUsers(System.Collections.Generic.IEnumerable<AlarmNote> notes)
        {
            if (notes != null)
            {
                foreach (var note in notes)
                {
                    if (!string.IsNullOrEmpty(note?.User))
                    {
                        return new Error(ErrorCodes.AlarmInstanceUserIsReadOnly);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The order matters. The buffer is completed and awaited, then the consumer is
            // completed and awaited, so every queued create-or-update task finishes and every
            // blocked HTTP caller gets its result before the store is disposed.
            if (disposing && !this._disposed)
            {
                _createOrUpdateQueue.Complete();
                _createOrUpdateQueue.Completion.Wait();

                _consumer.Complete();
                _consumer.Completion.Wait();

                _cancellation.Cancel();
                _cancellation.Dispose();

                _alarmStore?.Dispose();

                _linkGenerator.Dispose();
                this._disposed = true;
            }
            // The base class is disposed on every call, including repeated calls and calls with
            // disposing false.
            base.Dispose(disposing);
        }

    }
}
