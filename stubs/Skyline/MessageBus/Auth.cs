// Stand-in for the SystemLink platform (auth and user services); written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public enum AuthStatus
    {
        Denied,
        Allowed
    }

    public class User
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Workspace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Actions allowed in a workspace ("*": every workspace); actions may hold * wildcards, e.g. "alarm:*".
    /// </summary>
    public class AuthPolicy
    {
        public string Workspace { get; set; }
        public List<string> Actions { get; set; } = new List<string>();
    }

    /// <summary>
    /// Who sent a message and what they may do.
    /// </summary>
    public class AuthResult
    {
        public AuthStatus Status { get; set; }
        public User User { get; set; }
        public List<Workspace> Workspaces { get; set; } = new List<Workspace>();
        public string DefaultWorkspaceId { get; set; }
        public List<AuthPolicy> Policies { get; set; } = new List<AuthPolicy>();

        [JsonIgnore]
        public Workspace DefaultWorkspace => GetWorkspace(DefaultWorkspaceId);

        public Workspace GetWorkspace(string workspaceId) => Workspaces.FirstOrDefault(w => w.Id == workspaceId);

        /// <summary>
        /// The policies without the disabled workspaces (a "*" policy then stands for each enabled workspace).
        /// </summary>
        public IEnumerable<AuthPolicy> FilterPoliciesByDisabledWorkspaces()
        {
            if (Workspaces.All(w => w.Enabled))
            {
                return Policies;
            }
            return Policies
                .SelectMany(p => p.Workspace != "*" ? new[] { p }
                    : Workspaces.Select(w => new AuthPolicy { Workspace = w.Id, Actions = p.Actions }))
                .Where(p => GetWorkspace(p.Workspace)?.Enabled == true)
                .ToList();
        }
    }

    /// <summary>
    /// Sets who a message comes from by its API key, as listed in auth.json beside the assembly.
    /// </summary>
    public class ApiKeyAuthHandler
    {
        private static readonly Lazy<JObject> Keys = new Lazy<JObject>(() =>
            JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "auth.json"))));

        public ApiKeyAuthHandler(ITraceLogger traceLogger)
        {
        }

        /// <summary>
        /// The global default workspace: the default workspace of the first key in auth.json.
        /// </summary>
        internal static Workspace GlobalDefaultWorkspace => Keys.Value.Properties().First().Value.ToObject<AuthResult>().DefaultWorkspace;

        public AuthResult Authenticate(string apiKey)
        {
            var result = (apiKey == null ? null : Keys.Value[apiKey]?.ToObject<AuthResult>()) ?? new AuthResult();
            result.Status = result.User == null ? AuthStatus.Denied : AuthStatus.Allowed;
            return result;
        }
    }

    public interface IUserServicesFacade
    {
        Workspace GetGlobalDefaultWorkspace(string apiKey);
    }

    public class UserServicesFacade : IUserServicesFacade
    {
        public Workspace GetGlobalDefaultWorkspace(string apiKey) => ApiKeyAuthHandler.GlobalDefaultWorkspace;
    }

    public interface IUserServicesFacadeFactory
    {
        IUserServicesFacade CreateWithLongWaitAndRetryPolicy();
    }

    public class UserServicesFacadeFactory : IUserServicesFacadeFactory
    {
        public UserServicesFacadeFactory(ITraceLogger traceLogger)
        {
        }

        public IUserServicesFacade CreateWithLongWaitAndRetryPolicy() => new UserServicesFacade();
    }
}
