/*
 * Rules the jobs rest on: the legacy settings default of an old config.json, the retry backoff,
 * the tolerant JSON reading of the billing APIs and the firewall rule's profiles read from netsh.
 */
using System.Text.Json.Nodes;
using JalreRel.Core;
using JalreRel.Core.Profiles;

namespace JalreRel.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Old_config_without_origin_keeps_the_legacy_default_and_a_new_one_gets_the_default()
    {
        var dir = TestService.NewDataDir();
        var path = Path.Combine(dir, "old.json");
        File.WriteAllText(path, "{\"profileId\":\"sageretail\"}");
        var profile = ProfileCatalog.Get("sageretail")!;
        // The local function reads the "sr_existing" setting through ProfileContext.S; neither
        // config sets it, so the result is whatever default S picks for that config.
        string Mode(ConnectorConfig c) => new ProfileContext { Config = c, Profile = profile }.S("sr_existing");
        // A file holding only profileId loads as an old config, and the mode comes out as the
        // legacy Append. A path with no file gives a fresh config and the default Replace.
        Assert.Equal(SageRetailProfile.Append, Mode(ConnectorConfig.Load(path)));
        Assert.Equal(SageRetailProfile.Replace, Mode(ConnectorConfig.Load(Path.Combine(dir, "none.json"))));
    }

    [Fact]
    public void Retry_delay_grows_and_is_capped()
    {
        Assert.True(DeliveryRetry.Delay(2) > DeliveryRetry.Delay(1));
        // Equal delays at attempt 12 and attempt 19 show that the growth has stopped by attempt
        // 12. The next line checks that this cap is at most one hour.
        Assert.Equal(DeliveryRetry.Delay(19), DeliveryRetry.Delay(12));
        Assert.True(DeliveryRetry.Delay(19) <= TimeSpan.FromHours(1));
        // An exception built from RateLimitMessage counts as a rate limit, but an ordinary refusal
        // of credentials does not.
        Assert.True(DeliveryRetry.IsRateLimit(new FriendlyException(DeliveryRetry.RateLimitMessage("X"), DeliveryRetry.RateLimitFix, true)));
        Assert.False(DeliveryRetry.IsRateLimit(new FriendlyException("O X recusou as credenciais.", "", false)));
    }

    [Fact]
    public void Json_fields_are_read_tolerantly()
    {
        var o = JsonNode.Parse("{\"a\":true,\"b\":\"1\",\"c\":\"0\",\"id\":\"\",\"ref\":7,\"qty\":\"2.5\"}");
        // The values are read case by case: true stays true, the string "1" counts as true, "0"
        // counts as false, and the missing key "x" is false.
        Assert.Equal((true, true, false, false), (JsonCatalog.B(o, "a"), JsonCatalog.B(o, "b"), JsonCatalog.B(o, "c"), JsonCatalog.B(o, "x")));
        // S tries its keys in order. "id" is an empty string, so the number 7 under "ref" is used
        // and returned as the string "7".
        Assert.Equal("7", JsonCatalog.S(o, "id", "ref"));
        // "quantity" is missing, so D falls back to "qty" and parses the string "2.5" as 2.5.
        Assert.Equal(2.5, JsonCatalog.D(o, "quantity", "qty"));
    }

    [Fact]
    public void Firewall_profiles_come_from_the_profiles_line_only()
    {
        var netsh = "Rule Name:                            DC2 Inventory Connector\r\nEnabled:                              Yes\r\n" +
                    "Profiles:                             Domain\r\nLocalPort:                            8765\r\nAction:                               Allow\r\n";
        // Only the Profiles line counts, and its comma-separated names come back in lower case.
        // Domain gives [domain], and Private,Public gives [private, public].
        Assert.Equal(["domain"], LanFirewall.DetectProfiles(netsh));
        Assert.Equal(["private", "public"], LanFirewall.DetectProfiles(netsh.Replace("Domain", "Private,Public")));
    }
}
