/*
 * Exercises LicenseManager and DodoLicenseClient against the StandIn "license" script and against
 * StatusHandler, an in-process handler that answers every request with one chosen status and
 * counts the calls. The tests pin down how a refusal, a server fault and the offline grace period
 * change what the store holds and what access the manager reports. The fault tests need no process
 * at all, so they can count requests exactly.
 */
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

        // The key carries spaces on both ends; even so, the test expects a refusal to leave the
        // store empty.
        var result = await manager.ActivateAsync("  KEY-1234-ABCD  ");

        Assert.False(result.Succeeded);
        Assert.Null(store.State);
        Assert.False(manager.HasLocalActivation);
    }

    [Fact]
    public async Task A_stored_key_the_server_no_longer_accepts_loses_access_and_stays_until_released()
    {
        using var server = new StandIn("license");
        var clock = new TestClock();
        // The activation was last validated 8 days before the test clock's time.
        var store = new MemoryLicenseStore { State = Activation(clock.Now.AddDays(-8)) };
        var manager = new LicenseManager(new DodoLicenseClient(server.Client()), store, clock.Read);

        var access = await manager.CheckAccessAsync();
        // Deactivation is tried after access has been lost; the test expects it to fail and the
        // stored state to stay.
        var deactivation = await manager.DeactivateAsync();

        Assert.Equal(LicenseAccessStatus.ActivationRequired, access.Status);
        Assert.False(deactivation.Succeeded);
        Assert.NotNull(store.State);
    }

    [Fact]
    public async Task Past_the_offline_grace_an_unreachable_service_requires_activation()
    {
        var clock = new TestClock();
        var handler = new StatusHandler { Status = HttpStatusCode.BadGateway };
        // 15 days since the last validation, and every call answers 502 Bad Gateway.
        var manager = new LicenseManager(Client(handler), new MemoryLicenseStore { State = Activation(clock.Now.AddDays(-15)) }, clock.Read);

        Assert.Equal(LicenseAccessStatus.ActivationRequired, (await manager.CheckAccessAsync()).Status);
        // One call shows that the manager asked the service once before it refused access.
        Assert.Equal(1, handler.Calls);
    }

    [Theory]
    [InlineData("SHORT")]
    [InlineData("lic_0123456789")]
    public async Task A_short_key_or_a_record_id_is_rejected_without_a_call(string key)
    {
        var handler = new StatusHandler { Status = HttpStatusCode.NotFound };
        var manager = new LicenseManager(Client(handler), new MemoryLicenseStore());

        var result = await manager.ActivateAsync(key);

        Assert.False(result.Succeeded);
        // Zero calls: these keys are turned down locally, before any request goes out.
        Assert.Equal(0, handler.Calls);
    }

    [Fact]
    public async Task The_client_reads_a_refused_validation_as_not_valid_and_a_server_fault_as_offline()
    {
        var handler = new StatusHandler();
        var client = Client(handler);

        handler.Status = HttpStatusCode.NotFound;
        // A 404 on validation reads as a plain false.
        Assert.False(await client.ValidateAsync("KEY-1234-ABCD", "instance-1", default));
        handler.Status = HttpStatusCode.BadGateway;
        // The same 502 surfaces as HttpRequestException on validation, but as
        // LicenseServiceException with the status attached on activation.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ValidateAsync("KEY-1234-ABCD", "instance-1", default));
        var refusal = await Assert.ThrowsAsync<LicenseServiceException>(() => client.ActivateAsync("KEY-1234-ABCD", "device", default));
        Assert.Equal(HttpStatusCode.BadGateway, refusal.StatusCode);
    }

    private static LicenseState Activation(DateTimeOffset validatedAt)
        => new("KEY-1234-ABCD", "instance-1", DodoLicenseConfiguration.ProductId, validatedAt, validatedAt);

    private static DodoLicenseClient Client(StatusHandler handler)
        => new(new HttpClient(handler) { BaseAddress = new Uri("http://license.test/") });

    private sealed class StatusHandler : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; }
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            // The HTML body means every status comes with content that is not JSON.
            return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent("<html>gateway</html>") });
        }
    }
}
