/*
 * Checks that CoreTextReader.Value trims strings and turns numbers into invariant text. It must
 * give an empty string for a missing key, a null value, a JSON array or text that is no JSON.
 */
using Xunit;

namespace DorbeRio.TacticoolConnector.Tests
{
    public class CoreTextReaderTests
    {
        [Fact]
        public void ValueReadsTheOverlayKeyAndGivesEmptyOtherwise()
        {
            const string core = "{ \"competitionId\": \" cb-41 \", \"weekKey\": 202650, \"empty\": null }";

            Assert.Equal("cb-41", CoreTextReader.Value(core, "competitionId"));
            Assert.Equal("202650", CoreTextReader.Value(core, "weekKey"));
            Assert.Equal("", CoreTextReader.Value(core, "missing"));
            Assert.Equal("", CoreTextReader.Value(core, "empty"));
            Assert.Equal("", CoreTextReader.Value("[\"competitionId\"]", "competitionId"));
            Assert.Equal("", CoreTextReader.Value("competitionId=cb-41", "competitionId"));
        }
    }
}
