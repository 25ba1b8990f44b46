/*
 * Tests how apps decide whether they are enabled for a tenant, which service endpoints they list,
 * how a service-bus app finds its host in the tenant's key-value storage, and how tenant providers
 * resolve tenant records. Each app test signs in with an API key against a local server, then
 * builds the app from ServiceClients over that user; tenant records are JSON files under a folder
 * per tenancy host, which some tests overwrite to change what later readers see.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements;
using PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations;
using PelsaVik.KvStorage.SDK;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Tenancy.SDK;
using Xunit;

namespace PelsaVik.ArcFMConnectivityEvaluator.Tests;

public class AppsTests
{
    /// <summary>
    /// Each call uses a new temporary settings folder, so sign-ins in one test share no stored
    /// state.
    /// </summary>
    private static async Task<ApiKeyUserInfoProvider> SignedIn(LocalServer server, string tenantId)
    {
        var provider = new ApiKeyUserInfoProvider("client-id", "client-secret", tenantId, SignInTests.Storage(Directory.CreateTempSubdirectory().FullName));
        await provider.LoginAsync();
        return provider;
    }

    [Fact]
    public async Task An_app_is_enabled_when_the_tenant_has_its_identity_app_and_the_user_one_of_its_roles()
    {
        using var server = new LocalServer { Roles = ["Editor.Admin"] };
        var tenant = Local.Tenant("apps-tenant", server.BaseUrl);
        var user = await SignedIn(server, "apps-tenant");
        var clients = new ServiceClients(user);

        Assert.True(new Editor(clients, user).IsEnabled(tenant));
        Assert.False(new MarkupTools(clients, user).IsEnabled(tenant));
        Assert.False(new Designer(clients, user).IsEnabled(tenant));

        // With no roles, a user signed in to the pelsavik tenant still gets Editor enabled for the
        // other tenant, but not Designer.
        server.Roles = [];
        Local.Tenant("pelsavik", server.BaseUrl);
        var shared = await SignedIn(server, "pelsavik");
        Assert.True(new Editor(new ServiceClients(shared), shared).IsEnabled(tenant));
        Assert.False(new Designer(new ServiceClients(shared), shared).IsEnabled(tenant));
    }

    [Fact]
    public async Task An_app_lists_its_services_with_the_failover_IPs_and_the_identity_URLs()
    {
        using var server = new LocalServer();
        Local.Tenant("services-tenant", server.BaseUrl);
        var user = await SignedIn(server, "services-tenant");
        var editor = new Editor(new ServiceClients(user), user);

        // ServiceDetails and OtherServices are read only after initialization has finished.
        await editor.Initialization;

        var arcFm = Assert.Single(editor.ServiceDetails);
        Assert.Equal("ArcFM Services (10.0.0.1, 10.0.0.2)", arcFm.Name);
        Assert.Equal(new Uri("https://access.example/"), Assert.Single(arcFm.Urls));
        var auth0 = editor.OtherServices.Single(s => s.Name == Properties.Resources.ServiceDisplayName_Auth0);
        // Both Auth0 URLs are built on the server's base URL: its OpenID configuration document
        // and the editor client's connections endpoint.
        Assert.Equal(new[] { server.BaseUrl + ".well-known/openid-configuration", server.BaseUrl + "public/api/editor-client/connections" },
            auth0.Urls.Select(u => u.ToString()));
        Assert.Contains(editor.OtherServices, s => s.Urls.Single() == new Uri("https://releases.example/editor/master/RELEASES"));
        Assert.Contains(editor.OtherServices, s => s.Urls.Single() == new Uri("https://tenancy.platform.example"));
    }

    [Fact]
    public async Task A_service_bus_app_lists_the_bus_host_from_the_tenant_connection_string_or_says_why_not()
    {
        using var server = new LocalServer();
        var tenant = Local.Tenant("bus-tenant", server.BaseUrl);
        var user = await SignedIn(server, "bus-tenant");
        // Nothing is stored under the bus key yet, so completion reports the failure message and
        // no other services are listed.
        var missing = new Markup(new ServiceClients(user), user);
        Assert.Equal(Properties.Resources.ServiceBus_RetrieveConnectionInfoFailed, await missing.NotifyCompletion.Task);
        Assert.Null(missing.OtherServices);
        // A copy of the tenant without its KvStorage service is written over its record file, and
        // signing in to it fails the same way.
        var noStorage = Local.Tenant("no-kv-tenant", server.BaseUrl);
        noStorage.Services.RemoveAll(s => s.Name == "KvStorage");
        File.WriteAllText(Path.Combine(LocalServiceStore.FolderFor("https://tenancy.platform.example"), "no-kv-tenant.json"), JsonConvert.SerializeObject(noStorage));
        var withoutStorage = await SignedIn(server, "no-kv-tenant");
        Assert.Equal(Properties.Resources.ServiceBus_RetrieveConnectionInfoFailed, await new Markup(new ServiceClients(withoutStorage), withoutStorage).NotifyCompletion.Task);

        // Storing the connection string under PelsaVik.ServiceBus/General in the first tenant's
        // storage lets a new app find it.
        await new KvStorageClient(new() { BaseUrl = tenant.ServiceResource("KvStorage").Url.ToString() }).Kv
            .PutKeyAsync("PelsaVik.ServiceBus/General", JObject.FromObject(new { connectionString = "Endpoint=sb://bus.example/;SharedAccessKeyName=k;SharedAccessKey=s" }));
        var markup = new Markup(new ServiceClients(user), user);

        Assert.StartsWith("Endpoint=sb://bus.example/", await markup.NotifyCompletion.Task);
        Assert.Equal(new Uri("https://bus.example/"), markup.OtherServices.Single(s => s.Name == Properties.Resources.ServiceDisplayName_ServiceBus).Urls.Single());
    }
}

public class TenantProviderTests
{
    [Fact]
    public void The_user_tenant_list_resolves_the_known_tenants_ignoring_case_and_falls_back_to_its_cache()
    {
        Local.Tenant("many-a");
        Local.Tenant("many-b");

        // Only the two ids with records resolve; many-missing is dropped from the list and gives
        // null on lookup.
        var provider = new ClientManyTenantTenantInfoProvider(DeploymentEnvironment.Production, ["many-a", "many-b", "many-missing"]);

        Assert.Equal(new[] { "many-a", "many-b" }, provider.Tenants.Select(t => t.TenantId).OrderBy(t => t));
        // Lookup ignores case, and a blank id gives null.
        Assert.Equal("many-a", provider.GetTenantInfo("MANY-A").TenantId);
        Assert.Null(provider.GetTenantInfo("many-missing"));
        Assert.Null(provider.GetTenantInfoResource(" "));

        // The many-b record is made unreadable, yet a new provider still lists it, so its entry
        // comes from a cache rather than the file.
        File.WriteAllText(Path.Combine(Local.Root, "tenancy.platform.example", "many-b.json"), "{ not json");
        var cached = new ClientManyTenantTenantInfoProvider(DeploymentEnvironment.Production, ["many-a", "many-b"]);
        Assert.Equal(new[] { "many-a", "many-b" }, cached.ListTenantResources().Select(t => t.TenantId).OrderBy(t => t));
    }

    [Fact]
    public void The_multi_tenant_list_holds_every_tenant_of_its_environment()
    {
        Local.Tenant("dev-a", tenancy: "https://tenancy-dev.platform.example");
        Local.Tenant("dev-b", tenancy: "https://tenancy-dev.platform.example");

        // The multi-tenant provider takes every tenant under the development tenancy host, with no
        // list of ids.
        var provider = new ClientMultiTenantTenantInfoProvider(DeploymentEnvironment.Development, null);

        Assert.Equal(new[] { "dev-a", "dev-b" }, provider.Tenants.Select(t => t.TenantId).OrderBy(t => t));
        Assert.Equal("dev-b", provider.GetTenantInfo("Dev-B").TenantId);
    }
}
