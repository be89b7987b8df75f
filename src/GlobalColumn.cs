namespace PhantomTunnel;

/// <summary>One site of a country's ready-made bypass list, turned on or off: an edit for the
/// list's editors, a suggestion for everyone else.</summary>
public static class GlobalColumn
{
    /// <summary>
    /// Sends the change and, once the server took it, updates config.BypassBaseLists (editors) or
    /// config.BypassSuggested in place and saves. Any failure returns false and changes nothing.
    /// </summary>
    public static async Task<bool> SetAsync(TunnelConfig config, string country, string name, string site, bool on)
    {
        try
        {
            var baseUrl = config.EffectiveAuthURL();
            var token = config.Token ?? "";
            if (config.BypassCanEditBase)
            {
                await AccessApiService.BypassBaseEditAsync(baseUrl, token, country, site, on);
                var list = config.BypassBaseLists.FirstOrDefault(b => b.Country == country);
                if (list == null)
                {
                    list = new BypassProfiles.BaseList { Name = name, Country = country };
                    config.BypassBaseLists.Add(list);
                }
                Toggle(list.Domains, site, on);
            }
            else
            {
                await AccessApiService.BypassSuggestAsync(baseUrl, token, country, site, on);
                if (!config.BypassSuggested.TryGetValue(country, out var kinds))
                    config.BypassSuggested[country] = kinds = new();
                if (!kinds.TryGetValue("site", out var sites))
                    kinds["site"] = sites = new();
                Toggle(sites, site, on);
            }
            ConfigStore.Save(config);
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("bypass list: " + ex.Message);
            return false;
        }
    }

    static void Toggle(List<string> list, string site, bool on)
    {
        list.Remove(site);
        if (on) list.Add(site);
    }
}
