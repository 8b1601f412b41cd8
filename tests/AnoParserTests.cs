/*
 * Feeds one raw attitude frame to an AnoParser and checks that it is counted as valid, that
 * SampleReady fires, and that the decoded sample carries the expected three angles and the
 * altitude.
 */
using Xunit;

namespace WaterRocketGroundStation.Tests
{
    public class AnoParserTests
    {
        [Fact]
        public void AttitudeFrameGivesAnglesAndAltitude()
        {
            var parser = new AnoParser();
            Sample sample = null;
            parser.SampleReady += s => sample = s;
            parser.Feed(new byte[] { 0xAA, 0xAA, 0x01, 0x0C, 0x04, 0xD2, 0xFD, 0xC9, 0x23, 0x28, 0x00, 0x00, 0x00, 0x96, 0x01, 0x01, 0xE0 });
            Assert.Equal(1, parser.ValidFrames);
            Assert.Equal(12.34, sample.Angle[0], 6);
            Assert.Equal(-5.67, sample.Angle[1], 6);
            Assert.Equal(90.0, sample.Angle[2], 6);
            Assert.Equal(1.5, sample.Position[2], 6);
        }
    }
}
