using System.Text;
using GarriRio.Cloud;

namespace GarriRio.Tests;

/// <summary>PairingToken.CloudUrl: the cloud address a token may carry, which every setup writes ahead of --cloud-url.</summary>
public class PairingTokenTests
{
    private static string TokenFor(string address) =>
        "jc1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(address)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    [Theory]
    [InlineData("https://eu.incident-cloud.example/", "https://eu.incident-cloud.example")]
    [InlineData("https://jimes-api-eu.azurewebsites.net", "https://jimes-api-eu.azurewebsites.net")]
    [InlineData("http://eu.incident-cloud.example", null)]          // not https
    [InlineData("https://incident-cloud.example.evil.test", null)]  // not our host
    [InlineData("https://eu.incident-cloud.example/api", null)]     // not a root address
    public void CloudUrl_takes_only_the_root_of_our_own_cloud_from_the_token(string address, string? expected) =>
        Assert.Equal(expected, PairingToken.CloudUrl(TokenFor(address)));

    [Theory]
    [InlineData("T")]                                                // carries no address
    [InlineData("jc1.!!!.sig")]                                      // not base64url
    [InlineData("jc1.aHR0cHM6Ly9ldS5pbmNpZGVudC1jbG91ZC5leGFtcGxl")] // no second part
    public void CloudUrl_is_null_for_a_token_without_a_readable_address(string token) =>
        Assert.Null(PairingToken.CloudUrl(token));
}
