/*
 * Drives TrialManager with a memory store and the hand-moved clock. The server side is either
 * absent (a null client), the StandIn "trial" script, or FakeTrialClient, whose null Status makes
 * every check throw as an unreachable server would. The tests fix the seven-day length, and they
 * show that neither a server answer nor a clock moved back can lengthen it.
 */
using ModelLibrary.App.Licensing;

namespace ModelLibrary.App.Tests;

public class TrialTests
{
    [Fact]
    public async Task A_trial_not_started_starts_runs_seven_days_and_then_expires()
    {
        var clock = new TestClock();
        var store = new MemoryTrialStore();
        var trial = new TrialManager(store, null, clock.Read);

        Assert.False(trial.HasStarted);
        Assert.False(trial.CachedAccess().IsAllowed);

        Assert.True((await trial.StartTrialAsync()).Succeeded);
        // Six and a half days in, half a day is left; DaysRemaining reports 1, so a part day
        // counts as a whole one.
        clock.Now = clock.Now.AddDays(6.5);
        var running = await trial.CheckAccessAsync();
        Assert.True(running.IsAllowed);
        Assert.Equal(1, running.DaysRemaining(clock.Now));
        // With no client, the trial is recorded as local.
        Assert.True(store.State!.IsLocal);

        // Seven and a half days in, past the seven days.
        clock.Now = clock.Now.AddDays(1);
        Assert.False((await trial.CheckAccessAsync()).IsAllowed);
        Assert.False((await trial.StartTrialAsync()).Succeeded);
    }

    [Fact]
    public async Task The_refusing_trial_server_starts_no_trial_and_ends_a_running_one()
    {
        using var server = new StandIn("trial");
        var clock = new TestClock();
        var store = new MemoryTrialStore();
        var trial = new TrialManager(store, new TrialEnrollmentClient(server.Client()), clock.Read);

        Assert.False((await trial.StartTrialAsync()).Succeeded);
        Assert.Null(store.State);

        // A running local trial is planted directly; the refusing server then ends it, both on a
        // check and in the cached result.
        store.State = new TrialState("installation-1", "", clock.Now, clock.Now.AddDays(7), clock.Now, clock.Now, IsLocal: true);
        Assert.False((await trial.CheckAccessAsync()).IsAllowed);
        Assert.False(trial.CachedAccess().IsAllowed);
    }

    [Fact]
    public async Task Neither_the_server_nor_the_clock_lengthens_the_trial_and_an_unreachable_server_keeps_it()
    {
        var clock = new TestClock();
        var store = new MemoryTrialStore();
        // The server's answer carries dates 3 days and a year ahead, yet the stored expiry still
        // comes out at exactly 7 days.
        var server = new FakeTrialClient { Status = new TrialServerStatus(true, clock.Now.AddDays(3), clock.Now.AddYears(1), clock.Now) };
        var trial = new TrialManager(store, server, clock.Read);

        Assert.True((await trial.StartTrialAsync()).Succeeded);
        Assert.Equal(clock.Now.AddDays(7), store.State!.ExpiresAtUtc);

        clock.Now = clock.Now.AddDays(5);
        server.Status = null;
        // On day 5 the server is unreachable, and access is kept.
        Assert.True((await trial.CheckAccessAsync()).IsAllowed);

        clock.Now = clock.Now.AddDays(3);
        await trial.CheckAccessAsync();
        // The manager has seen day 8; the clock is then turned back to day 5, and the test expects
        // access to stay refused.
        clock.Now = clock.Now.AddDays(-3);
        Assert.False((await trial.CheckAccessAsync()).IsAllowed);
    }

    private sealed class FakeTrialClient : ITrialClient
    {
        /// <summary>Null stands for an unreachable server.</summary>
        public TrialServerStatus? Status { get; set; }

        public Task<TrialServerStatus> CheckAsync(string? token, string installationId, CancellationToken cancellationToken)
            => Status is { } status ? Task.FromResult(status) : Task.FromException<TrialServerStatus>(new HttpRequestException("offline"));
    }
}
