/*
 * Checks two rules that need no server. The licence self-test must pass, and keys that are null,
 * empty or outside the key alphabet must be refused. HaEntityState.FromJson must turn one Home
 * Assistant state object into typed fields, or return null for input it cannot use.
 */
using FenreVik.Source;
using Newtonsoft.Json.Linq;
using Xunit;

// Rules that need no connection: the licence check and the parsing of one entity state.
public class RulesTests
{
    [Fact]
    public void LicenseSelfTestPassesAndInvalidKeysAreRefused()
    {
        Assert.True(License.SelfTest());
        // The empty and null keys are tried against this processor's own address, so their refusal
        // cannot be put down to a wrong address.
        string mac = License.ProcessorMac();
        Assert.False(License.IsValid("", mac));
        Assert.False(License.IsValid(null, mac));
        // 1, 8 and 9 are outside the base32 alphabet.
        Assert.False(License.IsValid("ABCDEFGH18", "aa:bb:cc:dd:ee:ff"));
    }

    [Fact]
    public void EntityStateFromJsonReadsALightAndSkipsMalformedInput()
    {
        var token = JObject.Parse(@"{""entity_id"":""light.kitchen"",""state"":""on"",""attributes"":{
            ""friendly_name"":""Kitchen"",""supported_color_modes"":[""hs"",""color_temp""],""color_mode"":""hs"",
            ""brightness"":127.5,""hs_color"":[30,50],""color_temp_kelvin"":2700.5,""min_color_temp_kelvin"":2000}}");
        // Brightness 127.5 is expected to come back as 128, while the colour temperature 2700.5
        // comes back as 2700, so the two fields are not converted the same way.
        HaEntityState state = HaEntityState.FromJson(token);
        Assert.Equal("light.kitchen", state.EntityId);
        Assert.Equal("on", state.State);
        Assert.Equal("Kitchen", state.FriendlyName);
        Assert.Equal(new[] { "hs", "color_temp" }, state.SupportedColorModes);
        Assert.Equal(128, state.Brightness);
        Assert.Equal(30.0, state.HueDegrees);
        Assert.Equal(50.0, state.SaturationPercent);
        Assert.Equal(2700L, state.ColorTempKelvin);
        Assert.Equal(2000L, state.MinKelvin);
        // FromJson is expected to take the attributes object out of the token it is given, so the
        // caller's JObject is changed by the call.
        Assert.Null(token["attributes"]);

        // A non-object token, a missing entity_id and an empty entity_id each give null rather
        // than a state.
        Assert.Null(HaEntityState.FromJson(JArray.Parse("[1,2]")));
        Assert.Null(HaEntityState.FromJson(JObject.Parse(@"{""state"":""on""}")));
        Assert.Null(HaEntityState.FromJson(JObject.Parse(@"{""entity_id"":"""",""state"":""on""}")));
        // An attributes value that is an array and not an object must not fail the parse; it
        // leaves Attributes and every attribute-derived field, such as Brightness, null.
        HaEntityState bare = HaEntityState.FromJson(JObject.Parse(@"{""entity_id"":""light.x"",""attributes"":[1]}"));
        Assert.Null(bare.Attributes);
        Assert.Null(bare.Brightness);
    }
}
