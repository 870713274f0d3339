/*
 * Exposes the instance id from a create-or-update message response as the HTTP response body.
 */
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;

namespace NationalInstruments.Skyline.Alarms.Http.Responses
{
    public class CreateOrUpdateResponse
    {
        public string InstanceId { get; set; }

        public CreateOrUpdateResponse(AlarmInstanceCreateOrUpdateResponse amqpResponse)
        {
            InstanceId = amqpResponse.InstanceId;
        }
    }
}
