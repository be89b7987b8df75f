/*
 * Tests BypassProfileSync end to end against the shared test server: two configs on one account
 * merge their profiles through the server, and the ready-made country lists accept edits only from
 * editors. Each sync round is started and awaited through the Sync helper, which runs the sync's
 * UI callbacks inline.
 */
namespace PhantomTunnel.Tests;

[Collection("server")]
public class BypassSyncTests(ServerFixture server)
{
    /// <summary>Runs one sync round the way the tray starts it, and waits for its answer to be applied.</summary>
    static async Task Sync(TunnelConfig config)
    {
        var applied = new TaskCompletionSource();
        // Runs posted UI actions at once on the calling thread, and completes the task when the
        // answer has been applied.
        var sync = new BypassProfileSync(config, a => a(), () => applied.TrySetResult());
        sync.SyncSoon(TimeSpan.Zero);
        // Fails if applying does not finish within 20 seconds.
        Assert.Same(applied.Task, await Task.WhenAny(applied.Task, Task.Delay(TimeSpan.FromSeconds(20))));
    }

    [Fact]
    public async Task Profiles_of_two_devices_meet_on_the_account()
    {
        var email = await server.NewUser();
        var token = (await server.SignIn(email)).AccessToken;
        var first = server.Config(token);
        first.BypassProfiles["work"] = new() { "intranet.example" };
        first.BypassProfileTimes["work"] = 100;
        await Sync(first);
        // The sync answer also sets the country the server sees for this client.
        Assert.Equal("RU", first.BypassCountry);

        var second = server.Config(token);
        second.BypassProfiles["home"] = new() { "ozon.ru" };
        // The second device's deletion at 50 is older than the first's write at 100, so "work"
        // survives and, being active, fills BypassDomains.
        second.BypassProfileDeleted["work"] = 50;
        second.ActiveBypassProfile = "work";
        await Sync(second);
        Assert.Equal(new[] { "home", "work" }, second.BypassProfiles.Keys.Order());
        Assert.Equal("intranet.example", second.BypassDomains);

        // A deletion at 200 is newer than the write at 100, so the merge removes "work" and clears
        // the active profile that pointed at it.
        first.BypassProfileDeleted["work"] = 200;
        first.BypassProfiles.Remove("work");
        first.ActiveBypassProfile = "work";
        await Sync(first);
        Assert.Equal(new[] { "home" }, first.BypassProfiles.Keys);
        Assert.Equal("", first.ActiveBypassProfile);
    }

    [Fact]
    public async Task The_ready_made_list_is_edited_by_editors_and_suggested_by_others()
    {
        var editor = server.Config((await server.SignIn(await server.NewUser(editor: true))).AccessToken);
        editor.BypassCanEditBase = true;
        // An editor account's write goes straight into the RU base list held in its config.
        Assert.True(await GlobalColumn.SetAsync(editor, "RU", "Russia", "ozon.ru", true));
        Assert.Equal(new[] { "ozon.ru" }, Assert.Single(editor.BypassBaseLists).Domains);

        var member = server.Config((await server.SignIn(await server.NewUser())).AccessToken);
        // A non-editor's call still returns true but is kept as a suggestion under RU and "site";
        // the sync below must not drop it.
        Assert.True(await GlobalColumn.SetAsync(member, "RU", "Russia", "avito.ru", true));
        Assert.Equal(new[] { "avito.ru" }, member.BypassSuggested["RU"]["site"]);
        await Sync(member);
        Assert.Contains("ozon.ru", member.BypassBaseLists.Single(b => b.Country == "RU").Domains);
        Assert.Equal(new[] { "avito.ru" }, member.BypassSuggested["RU"]["site"]);

        // Setting the local flag does not make the account an editor: the server refuses, the call
        // returns false, and the base list stays as it was.
        member.BypassCanEditBase = true;
        Assert.False(await GlobalColumn.SetAsync(member, "RU", "Russia", "x.ru", true));
        Assert.DoesNotContain("x.ru", member.BypassBaseLists.Single(b => b.Country == "RU").Domains);
    }
}
