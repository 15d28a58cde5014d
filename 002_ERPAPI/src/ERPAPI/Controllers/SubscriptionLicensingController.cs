/*
 * Builds one read-only licensing snapshot for a subscription: hub and device slot usage, active
 * and released hub bindings, attached client endpoints, attach grants and recent audit entries.
 * Everything is read through Program.DBAccess once the subscription is known to exist. The counts
 * come from separate count queries, apart from the lists. A local cache maps user ids to emails,
 * so each user is looked up at most once across bindings, history and audit.
 */
using DBMS;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Models;
using ServerSDK;

namespace ERPAPI.Controllers;

[ServiceFilter(typeof(ValidateModelFilter))]
[ApiController]
[Route("api/subscription/{subscriptionId:guid}/licensing")]
public sealed class SubscriptionLicensingController : ControllerBase
{
    [HttpGet]
    public Response<SubscriptionLicensingOverviewResponse> GetOverview(Guid subscriptionId)
    {
        var response = new Response<SubscriptionLicensingOverviewResponse>();
        var db = Program.DBAccess;
        var subscription = db.Subscription.Get(subscriptionId);
        if (subscription == null)
        {
            response.ErrorData = new BackendError(404, "Subscription not found.");
            return response;
        }

        // A stored hub license count of zero or less is treated as 1. For example, a stored 0
        // gives 1 hub slot. Device licenses get no such floor.
        var hubLicenses = subscription.SubscriptionLicense.HubLicenses > 0
            ? subscription.SubscriptionLicense.HubLicenses
            : 1;
        var deviceLicenses = subscription.SubscriptionLicense.DeviceLicenses;

        var activeHubCount = db.HubBinding.CountActiveBySubscription(subscriptionId);
        var attachedClientCount = db.Endpoint.CountActiveClientsBySubscription(subscriptionId);

        // The second list feeds both the released-binding history, filtered below by ReleasedAt,
        // and the map from binding id to hub instance used for client rows.
        var activeBindings = db.HubBinding.ListBySubscription(subscriptionId, true);
        var historyBindings = db.HubBinding.ListBySubscription(subscriptionId, false);
        var attachedClients = db.Endpoint.ListClientsBySubscription(subscriptionId);
        var attachGrants = db.ClientAttachGrant.ListBySubscription(subscriptionId);
        var recentAudit = db.LicensingAudit.ListBySubscription(subscriptionId, 30);

        // ToDictionary throws if the list holds two bindings with the same Id. A client whose
        // binding is not in this map gets a null HubInstanceId.
        var hubInstanceById = historyBindings.ToDictionary(b => b.Id, b => b.HubInstanceId);
        var userEmailById = new Dictionary<Guid, string>();
        // Looks the id up in the cache first. A missing user falls back to the id in "D" form
        // (hyphenated, no braces), and that fallback is cached too.
        string resolveUserEmail(Guid idUser)
        {
            if (userEmailById.TryGetValue(idUser, out var cached))
            {
                return cached;
            }

            var user = db.User.Get(idUser);
            var email = user?.Email ?? idUser.ToString("D");
            userEmailById[idUser] = email;
            return email;
        }

        // Remaining slots are floored at zero. For example, 2 hub licenses with 3 active hubs
        // gives Max(0, -1) = 0.
        var payload = new SubscriptionLicensingOverviewResponse
        {
            IdSubscription = subscriptionId,
            HubLicenses = hubLicenses,
            ActiveHubCount = activeHubCount,
            RemainingHubSlots = Math.Max(0, hubLicenses - activeHubCount),
            DeviceLicenses = deviceLicenses,
            AttachedClientCount = attachedClientCount,
            RemainingDeviceSlots = Math.Max(0, deviceLicenses - attachedClientCount),
            ActiveHubBindings = activeBindings.Select(b =>
            {
                // Each active binding costs two more queries, a grant lookup and a client count,
                // so the work grows with the number of bindings.
                var hasSubscriptionGrant = db.ClientAttachGrant.FindActiveSubscriptionGrantByHubBinding(b.Id) != null;
                return new SubscriptionHubBindingItemResponse
                {
                    Id = b.Id,
                    HubInstanceId = b.HubInstanceId,
                    HubInstallId = b.HubInstallId,
                    IdUser = b.IdUser,
                    BoundByEmail = resolveUserEmail(b.IdUser),
                    BoundAt = b.BoundAt,
                    BoundIpAddress = b.BoundIpAddress,
                    ClientsOnHub = db.Endpoint.CountActiveClientsByHubBinding(b.Id),
                    HasActiveSubscriptionGrant = hasSubscriptionGrant
                };
            }).ToList(),
            HubBindingHistory = historyBindings
                .Where(b => b.ReleasedAt.HasValue)
                .Select(b => new SubscriptionHubBindingItemResponse
                {
                    Id = b.Id,
                    HubInstanceId = b.HubInstanceId,
                    HubInstallId = b.HubInstallId,
                    IdUser = b.IdUser,
                    BoundByEmail = resolveUserEmail(b.IdUser),
                    BoundAt = b.BoundAt,
                    BoundIpAddress = b.BoundIpAddress,
                    ReleasedAt = b.ReleasedAt,
                    ClientsOnHub = 0
                })
                .ToList(),
            AttachedClients = attachedClients.Select(e => new SubscriptionClientEndpointItemResponse
            {
                IdEndpoint = e.Id,
                MachineId = e.MachineId,
                EndpointRole = e.EndpointRole,
                IdHubBinding = e.IdHubBinding,
                HubInstanceId = e.IdHubBinding.HasValue &&
                                hubInstanceById.TryGetValue(e.IdHubBinding.Value, out var hub)
                    ? hub
                    : null,
                CreatedAt = e.CreatedAt,
                FingerprintAlgorithm = e.FingerprintAlgorithm
            }).ToList(),
            AttachGrants = attachGrants.Select(g =>
            {
                // Activity is decided at response time from revocation and expiry against the
                // current UTC clock only; MaxUses and UseCount are not part of it.
                var isActive = !g.RevokedAt.HasValue && g.ExpiresAt > DateTime.UtcNow;
                return new SubscriptionAttachGrantItemResponse
                {
                    Id = g.Id,
                    IdHubBinding = g.IdHubBinding,
                    GrantScope = g.GrantScope,
                    Label = g.Label,
                    MaxUses = g.MaxUses,
                    UseCount = g.UseCount,
                    ExpiresAt = g.ExpiresAt,
                    RevokedAt = g.RevokedAt,
                    IsActive = isActive
                };
            }).ToList(),
            RecentAudit = recentAudit.Select(a => new SubscriptionLicensingAuditItemResponse
            {
                Id = a.Id,
                Operation = a.Operation,
                IdHubBinding = a.IdHubBinding,
                IdEndpoint = a.IdEndpoint,
                IdUser = a.IdUser,
                UserEmail = a.IdUser.HasValue ? resolveUserEmail(a.IdUser.Value) : null,
                CorrelationId = a.CorrelationId,
                ClientIpAddress = a.ClientIpAddress,
                DetailJson = a.DetailJson,
                CreatedAt = a.CreatedAt
            }).ToList()
        };

        response.ResponseData = payload;
        response.Success = true;
        return response;
    }
}
