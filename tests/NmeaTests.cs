using MPClassNameSpace;
using Xunit;

public class NmeaTests
{
    [Fact]
    public void GgaAndMultiPartGsvGiveFixQualityAndSatellites()
    {
        MPClass nmea = new MPClass();

        Assert.Equal(NMEA.MsgType.GGA, nmea.Parse("$GPGGA,092750.000,5321.6802,N,00630.3372,W,1,8,1.03,61.7,M,55.2,M,,*76"));
        Assert.Equal(GGA.GGAQuality.GPS, nmea.Quality);
        Assert.Equal(NMEA.MsgType.GSVERROR, nmea.Parse("$GPGSV,3,1,11,03,03,111,00,04,15,270,00,06,01,010,00,13,06,292,00*74"));
        Assert.Equal(NMEA.MsgType.GSVERROR, nmea.Parse("$GPGSV,3,2,11,14,25,170,00,16,57,208,39,18,67,296,40,19,40,246,00*74"));
        Assert.Equal(NMEA.MsgType.GSV, nmea.Parse("$GPGSV,3,3,11,22,42,067,42,24,14,311,43,27,05,244,00,,,,*4D"));

        int[] ids = { 3, 4, 6, 13, 14, 16, 18, 19, 22, 24, 27 };
        int[] snrs = { 0, 0, 0, 0, 0, 39, 40, 0, 42, 43, 0 };
        Assert.Equal(11, nmea.SatelliteCount);
        for (int i = 0; i < ids.Length; i++)
        {
            Assert.Equal(ids[i], nmea.GetSatelliteId(i));
            Assert.Equal(snrs[i], nmea.GetSatelliteSnr(i));
        }
    }

    [Fact]
    public void OutOfSequencePartAndLineWithoutDollarAreRefused()
    {
        MPClass nmea = new MPClass();

        nmea.Parse("$GPGSV,3,1,11,03,03,111,00,04,15,270,00,06,01,010,00,13,06,292,00*74");
        Assert.Equal(NMEA.MsgType.GSVERROR, nmea.Parse("$GPGSV,3,3,11,22,42,067,42,24,14,311,43,27,05,244,00,,,,*4D"));
        Assert.Equal(0, nmea.SatelliteCount);

        Assert.Equal(NMEA.MsgType.UNKNOWN, nmea.Parse("GPGGA,092750.000,5321.6802,N,00630.3372,W,1,8,1.03,61.7,M,55.2,M,,*76"));
        Assert.Equal(GGA.GGAQuality.Invalid, nmea.Quality);
    }
}
