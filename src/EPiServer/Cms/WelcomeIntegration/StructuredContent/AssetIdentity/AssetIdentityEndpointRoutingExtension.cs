/*
 * Maps the asset identity endpoint at DAMAssetIdentityController.Route to that controller's Map
 * action and requires the ContentManagementAuthorizationPolicy policy. The controller name is made
 * by stripping Controller from the type name, which gives DAMAssetIdentity as conventional routing
 * expects.
 */
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using System;

namespace EPiServer.Cms.WelcomeIntegration.StructuredContent.AssetIdentity;

internal class AssetIdentityEndpointRoutingExtension : IEndpointRoutingExtension
{
    public void MapEndpoints(IEndpointRouteBuilder endpointRouteBuilder) =>
        endpointRouteBuilder
            .MapControllerRoute(name: "AssetIdentity",
                pattern: Controllers.DAMAssetIdentityController.Route,
                defaults: new { controller = nameof(Controllers.DAMAssetIdentityController).Replace("Controller", string.Empty), action = nameof(Controllers.DAMAssetIdentityController.Map) })
            .RequireAuthorization("ContentManagementAuthorizationPolicy");
}
