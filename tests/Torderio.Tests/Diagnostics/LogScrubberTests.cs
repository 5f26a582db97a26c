using Torderio.App.Diagnostics;

namespace Torderio.Tests.Diagnostics;

public class LogScrubberTests
{
    /// <summary>
    /// The whole value is redacted, including the auth scheme and a quoted password with spaces.
    /// </summary>
    [Theory]
    [InlineData("sent Authorization: Bearer 0123opaque.token", "sent Authorization=<redacted>")]
    [InlineData("Authorization: Basic dXNlcjpwYXNz, retrying", "Authorization=<redacted>, retrying")]
    [InlineData("login password=\"two words\" failed", "login password=\"<redacted>\" failed")]
    public void A_credential_is_redacted_whole(string line, string scrubbed) => Assert.Equal(scrubbed, LogScrubber.Scrub(line));
}
