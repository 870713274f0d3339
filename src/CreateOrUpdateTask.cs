/*
 * Bundles one alarm instance create-or-update request with the caller's auth result, API key and a
 * flag saying whether to reply. It also holds a completion source that lets a waiting caller
 * receive the response once the request is handled.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.MessageBus.Auth;

namespace NationalInstruments.Skyline.Alarms
{
	public class CreateOrUpdateTask
	{
		public string ApiKey { get; }
		public AuthResult AuthResult { get; }
		public AlarmInstanceCreateOrUpdateRequest Request { get; }
		public TaskCompletionSource<AlarmInstanceCreateOrUpdateResponse> TaskCompletionSource { get; }
		public bool RespondToRequest { get; }

		public CreateOrUpdateTask(AlarmInstanceCreateOrUpdateRequest request, AuthResult authResult, string apiKey, bool respondToRequest)
		{
			Request = request;
			ApiKey = apiKey;
			AuthResult = authResult;
			RespondToRequest = respondToRequest; 
			// A new, unfinished completion source is made per task, and nothing in this class
			// completes it, so whoever processes the task must set its result or the awaiting
			// caller never resumes.
			TaskCompletionSource = new TaskCompletionSource<AlarmInstanceCreateOrUpdateResponse>();
		}
	}
}
