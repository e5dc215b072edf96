using System.Net;
using ModelLibrary.App.Licensing;

namespace ModelLibrary.App.Tests;

public class LicensingTests
{
    [Fact]
    public async Task A_key_is_refused_by_the_license_server_and_nothing_is_stored()
    {
        using var server = new StandIn("license");
        var store = new MemoryLicenseStore();
        var manager = new LicenseManager(new DodoLicenseClient(server.Client()), store);

        var result = await manager.ActivateAsync("  KEY-1234-ABCD  ");

        Assert.False(result.Succeeded);
        Assert.Contains("KEY-1234-ABCD", result.Message);
        Assert.Null(store.State);
        Assert.False(manager.HasLocalActivation);
    }

    [Fact]
    public async Task A_stored_key_the_server_no_longer_accepts_loses_access_and_stays_until_released()
    {
        using var server = new StandIn("license");
        var clock = new TestClock();
        var store = new MemoryLicenseStore { State = Activation(clock.Now.AddDays(-8)) };
        var manager = new LicenseManager(new DodoLicenseClient(server.Client()), store, clock.Read);

        var access = await manager.CheckAccessAsync();
        var deactivation = await manager.DeactivateAsync();

        Assert.Equal(LicenseAccessStatus.ActivationRequired, access.Status);
        Assert.False(deactivation.Succeeded);
        Assert.Contains("was not found", deactivation.Message);
        Assert.NotNull(store.State);
    }

    [Theory]
    [InlineData("SHORT")]
    [InlineData("lic_0123456789")]
    public async Task A_short_key_or_a_record_id_is_rejected_without_a_call(string key)
    {
        var client = new FakeLicenseClient();
        var manager = new LicenseManager(client, new MemoryLicenseStore());

        var result = await manager.ActivateAsync(key);

        Assert.False(result.Succeeded);
        Assert.Empty(client.Calls);
    }

    [Fact]
    public async Task Access_is_validated_weekly_and_allowed_offline_for_fourteen_days()
    {
        var clock = new TestClock();
        var client = new FakeLicenseClient();
        var store = new MemoryLicenseStore { State = Activation(clock.Now) };
        var manager = new LicenseManager(client, store, clock.Read);

        clock.Now = clock.Now.AddDays(6);
        Assert.Equal(LicenseAccessStatus.Allowed, (await manager.CheckAccessAsync()).Status);
        Assert.Empty(client.Calls);

        clock.Now = clock.Now.AddDays(4);
        client.Offline = true;
        Assert.Equal(LicenseAccessStatus.AllowedOffline, (await manager.CheckAccessAsync()).Status);
        clock.Now = clock.Now.AddDays(5);
        Assert.Equal(LicenseAccessStatus.ActivationRequired, (await manager.CheckAccessAsync()).Status);

        client.Offline = false;
        Assert.Equal(LicenseAccessStatus.Allowed, (await manager.CheckAccessAsync()).Status);
        Assert.Equal(clock.Now, store.State!.LastValidatedAtUtc);
    }

    [Fact]
    public async Task A_key_for_another_product_is_deactivated_and_not_stored()
    {
        var client = new FakeLicenseClient { ProductId = "pdt_other" };
        var store = new MemoryLicenseStore();
        var manager = new LicenseManager(client, store);

        var result = await manager.ActivateAsync("KEY-1234-ABCD");

        Assert.False(result.Succeeded);
        Assert.Equal(["activate", "deactivate instance-1"], client.Calls);
        Assert.Null(store.State);
    }

    [Fact]
    public async Task The_client_reads_a_refused_validation_as_not_valid_and_a_server_fault_as_offline()
    {
        var handler = new StatusHandler();
        var client = new DodoLicenseClient(new HttpClient(handler) { BaseAddress = new Uri("http://license.test/") });

        handler.Status = HttpStatusCode.NotFound;
        Assert.False(await client.ValidateAsync("KEY-1234-ABCD", "instance-1", default));
        handler.Status = HttpStatusCode.BadGateway;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ValidateAsync("KEY-1234-ABCD", "instance-1", default));
        var refusal = await Assert.ThrowsAsync<LicenseServiceException>(() => client.ActivateAsync("KEY-1234-ABCD", "device", default));
        Assert.Equal(HttpStatusCode.BadGateway, refusal.StatusCode);
    }

    private static LicenseState Activation(DateTimeOffset validatedAt)
        => new("KEY-1234-ABCD", "instance-1", DodoLicenseConfiguration.ProductId, validatedAt, validatedAt);

    private sealed class FakeLicenseClient : IDodoLicenseClient
    {
        public List<string> Calls { get; } = [];
        public string ProductId { get; init; } = DodoLicenseConfiguration.ProductId;
        public bool Offline { get; set; }

        public Task<LicenseActivationResponse> ActivateAsync(string licenseKey, string deviceName, CancellationToken cancellationToken)
        {
            Calls.Add("activate");
            return Task.FromResult(new LicenseActivationResponse("instance-1", new LicenseProduct(ProductId, "Product")));
        }

        public Task<bool> ValidateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken)
        {
            Calls.Add("validate");
            return Offline ? Task.FromException<bool>(new HttpRequestException("offline")) : Task.FromResult(true);
        }

        public Task DeactivateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken)
        {
            Calls.Add("deactivate " + instanceId);
            return Task.CompletedTask;
        }
    }

    private sealed class StatusHandler : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent("<html>gateway</html>") });
    }
}
