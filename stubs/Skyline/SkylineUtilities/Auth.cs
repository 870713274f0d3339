// Stand-in for the SystemLink platform (policy evaluation); written from this project's callers.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.SkylineUtilities.Auth
{
    /// <summary>
    /// A resource by the workspace it lives in; Workspace "*" stands for every workspace.
    /// </summary>
    public class ResourceId
    {
        public ResourceId(string workspaceId)
        {
            Workspace = workspaceId;
        }

        public string Workspace { get; }

        public override string ToString() => Workspace;
    }

    public static class PolicyEvaluator
    {
        public static bool IsAllowed(ResourceId resource, string action, IEnumerable<AuthPolicy> policies) =>
            policies?.Any(p => (p.Workspace == "*" || p.Workspace == resource.Workspace) && Allows(p, action)) ?? false;

        /// <summary>
        /// The resources on which the policies allow the action; empty when none.
        /// </summary>
        public static IEnumerable<ResourceId> GetResourcePattern(string action, IEnumerable<AuthPolicy> policies) =>
            (policies ?? Enumerable.Empty<AuthPolicy>()).Where(p => Allows(p, action)).Select(p => new ResourceId(p.Workspace)).ToList();

        private static bool Allows(AuthPolicy policy, string action) =>
            policy.Actions.Any(a => Regex.IsMatch(action, RegexUtility.GetGlobRegex(a), RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Tells whether an action is allowed in a workspace.
    /// </summary>
    public class ResourceChecker
    {
        private readonly List<ResourceId> _resources;

        private ResourceChecker(List<ResourceId> resources)
        {
            _resources = resources;
        }

        public static ResultTuple<ResourceChecker> FromAuthResult(AuthResult authResult, string action)
        {
            var resources = authResult?.Status == AuthStatus.Allowed
                ? PolicyEvaluator.GetResourcePattern(action, authResult.Policies).ToList()
                : new List<ResourceId>();
            return resources.Count == 0
                ? new ResultTuple<ResourceChecker>(new Error(WebServicesErrorCodes.Unauthorized))
                : new ResultTuple<ResourceChecker>(new ResourceChecker(resources));
        }

        public bool IsAllowed(string resourceId, string workspaceId) =>
            _resources.Any(r => r.Workspace == "*" || r.Workspace == workspaceId);
    }
}
