/*
 * Tests Bootstrap's pure parsing of bootstrap name lists and TXT records, and how it reads servers
 * and update bases from the manifest kept in the saved config.
 */
namespace PhantomTunnel.Tests;

public class BootstrapTests
{
    [Fact]
    public void Names_put_the_defaults_first_and_add_the_kept_ones()
    {
        // The three entries trim to one unique non-empty name, which follows the two defaults,
        // giving three. Unparsable input leaves only the defaults.
        var names = Bootstrap.Names("{\"d\":[\" extra.example \",\"extra.example\",\"\"]}");
        Assert.Equal(3, names.Count);
        Assert.Equal("extra.example", names[2]);
        Assert.Equal(2, Bootstrap.Names("not json").Count);
    }

    [Fact]
    public void Txt_chunks_are_joined_and_unescaped()
    {
        // Two quoted chunks are concatenated, and backslash escapes for a quote and a backslash
        // are undone.
        Assert.Equal("ab\"cde\\", Bootstrap.UnquoteTxt("\"ab\\\"c\" \"de\\\\\""));
    }

    [Fact]
    public void Servers_and_update_bases_come_from_the_kept_manifest()
    {
        // Saves the current config and restores it in finally, because these assertions write to
        // the real config store.
        var saved = ConfigStore.Load();
        try
        {
            var cfg = new TunnelConfig
            {
                BootManifest = "{\"s\":[{\"a\":\"one:1\",\"t\":\"ws\"},{\"a\":\"two:2\",\"t\":\"reality\"},{\"a\":\"three:3\"},{\"a\":\"\"}]," +
                               "\"u\":[\"https://dl.example/\",\"http://plain.example\",\" https://dl.example \"]}",
            };
            ConfigStore.Save(cfg);
            // "one:1" matches ws and "three:3" has no transport so it counts for any; the reality
            // entry and the empty address are dropped.
            Assert.Equal(new[] { "one:1", "three:3" }, Bootstrap.CachedServers("ws"));
            // Only https bases are kept, trimmed and without a trailing slash, and duplicates
            // collapse to one.
            Assert.Equal(new[] { "https://dl.example" }, Bootstrap.UpdateBases());
            cfg.BootManifest = "{\"s\":[{\"a\":\"one:1\",\"t\":7}]}";
            ConfigStore.Save(cfg);
            // A transport given as a number gives no cached servers at all.
            Assert.Empty(Bootstrap.CachedServers("ws"));
        }
        finally { ConfigStore.Save(saved); }
    }
}
