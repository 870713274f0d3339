/*
 * A fixed table of the version 1 HTTP API, pairing each operation with its HTTP method and path.
 * Each V1Operation is immutable once built.
 */
namespace NationalInstruments.Skyline.Alarms.Http
{
    /// <summary>
    /// The operations of version 1 of the HTTP API, as listed at GET nialarm/v1.
    /// </summary>
    public class V1Operations
    {
        /// <summary>
        /// Every property is get-only and set once when V1Operations is constructed, so the table
        /// can't be changed later.
        /// </summary>
        public V1Operation CanWrite { get; } = new V1Operation("GET", "/nialarm/v1/can-write");
        public V1Operation CreateOrUpdateInstance { get; } = new V1Operation("POST", "/nialarm/v1/instances");
        /// <summary>
        /// {id} is a path placeholder; get, delete and add notes all use the same instances/{id}
        /// segment.
        /// </summary>
        public V1Operation GetInstance { get; } = new V1Operation("GET", "/nialarm/v1/instances/{id}");
        public V1Operation DeleteInstance { get; } = new V1Operation("DELETE", "/nialarm/v1/instances/{id}");
        public V1Operation AddNotes { get; } = new V1Operation("POST", "/nialarm/v1/instances/{id}/notes");
        public V1Operation QueryInstances { get; } = new V1Operation("POST", "/nialarm/v1/query-instances");
        public V1Operation AcknowledgeInstances { get; } = new V1Operation("POST", "/nialarm/v1/acknowledge-instances");
        public V1Operation AcknowledgeInstancesByInstanceId { get; } = new V1Operation("POST", "/nialarm/v1/acknowledge-instances-by-instance-id");
        /// <summary>
        /// The bulk deletes use POST to collection-level paths, not DELETE; only the
        /// single-instance delete uses DELETE.
        /// </summary>
        public V1Operation DeleteInstances { get; } = new V1Operation("POST", "/nialarm/v1/delete-instances");
        public V1Operation DeleteInstancesBefore { get; } = new V1Operation("POST", "/nialarm/v1/delete-instances-before");
        public V1Operation DeleteInstancesByInstanceId { get; } = new V1Operation("POST", "/nialarm/v1/delete-instances-by-instance-id");
    }

    public class V1Operation
    {
        public V1Operation(string httpMethod, string path)
        {
            HttpMethod = httpMethod;
            Path = path;
        }

        /// <summary>
        /// Version is always 1 and is not a constructor parameter.
        /// </summary>
        public int Version { get; } = 1;
        public string Path { get; }
        public string HttpMethod { get; }
    }
}
