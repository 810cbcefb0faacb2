using System;
using System.IO;
using System.Text;
using MultiportFirmwareUpdate;
using Xunit;
using static TestSupport;

public class ImportTests
{
    const string Loader = "S00600004844521B\r\nS1130000285F245F2212226A000424290008237C2A\r\nS9030000FC\r\n";

    static bool Import(Main main, string file, out string message)
    {
        object[] args = { file, null };
        bool result = (bool)Call(main, "ImportFirmwareFile", args);
        message = (string)args[1];
        return result;
    }

    [Fact]
    public void MasterFileGivesLoaderLinesAndYmodemBlocks()
    {
        string folder = TempFolder();
        byte[] image = Image(2500);
        string file = WriteCyfp(folder, 0, Loader, image);

        using (Main main = new Main())
        {
            Assert.True(Import(main, file, out _));
            byte[][] presend = (byte[][])Get(main, "PresendPackets");
            byte[][] blocks = (byte[][])Get(main, "FirmwarePackets");

            Assert.Equal(new[] { "S00600004844521B\r\n", "S1130000285F245F2212226A000424290008237C2A\r\n", "S9030000FC\r\n" },
                Array.ConvertAll(presend, Encoding.ASCII.GetString));
            Assert.Equal("V1.2.3", Get(main, "SourceFirmwareVersionString"));
            Assert.Equal(4, blocks.Length);

            byte[] first = blocks[0];
            Assert.Equal(1029, first.Length);
            Assert.Equal(new byte[] { 0x02, 0x00, 0xFF }, Sub(first, 0, 3));
            Assert.Equal("fw0.cyfp\0" + "2500\0", Encoding.ASCII.GetString(first, 3, 14));
            Assert.Equal(0, first[17]);
            AssertCrcAtEnd(first, 3, 1024);

            byte[] last = blocks[3];
            Assert.Equal(new byte[] { 0x02, 0x03, 0xFC }, Sub(last, 0, 3));
            Assert.Equal(Sub(image, 2048, 452), Sub(last, 3, 452));
            Assert.All(Sub(last, 3 + 452, 1024 - 452), b => Assert.Equal(0x1A, b));
            AssertCrcAtEnd(last, 3, 1024);
        }
    }

    [Fact]
    public void PatchFileGivesFurDataFrames()
    {
        string folder = TempFolder();
        byte[] image = Image(2500);
        string file = WriteCyfp(folder, 1, null, image);

        using (Main main = new Main())
        {
            Assert.True(Import(main, file, out _));
            byte[][] frames = (byte[][])Get(main, "FirmwarePackets");
            Assert.Equal(3, frames.Length);

            byte[] first = frames[0];
            Assert.Equal(new byte[] { 0xA0, 0xA2, 0x04, 0x08, 0xB4, 0x01, 0, 0, 0, 0, 0x04, 0x00 }, Sub(first, 0, 12));
            Assert.Equal(Sub(image, 0, 1024), Sub(first, 12, 1024));
            AssertCrcAtEnd(first, 4, 1032, 2);

            byte[] last = frames[2];
            Assert.Equal(new byte[] { 0xA0, 0xA2, 0x01, 0xCC, 0xB4, 0x01, 0, 0, 0, 2, 0x01, 0xC4 }, Sub(last, 0, 12));
            Assert.Equal(Sub(image, 2048, 452), Sub(last, 12, 452));
            AssertCrcAtEnd(last, 4, 460, 2);
            Assert.Equal(new byte[] { 0xB0, 0xB3 }, Sub(last, last.Length - 2, 2));
        }
    }

    [Fact]
    public void RefusedFilesLeaveTheLastGoodFileLoaded()
    {
        string folder = TempFolder();
        string text = Path.Combine(folder, "plain.cyfp");
        File.WriteAllText(text, "not a firmware file\n");
        string noId = WriteGzip(Path.Combine(folder, "noid.cyfp"), Encoding.ASCII.GetBytes("XXXX\0V1\0data"));
        string fixture = WriteCyfp(folder, 2, null, Image(100));

        using (Main main = new Main())
        {
            Assert.True(Import(main, WriteCyfp(folder, 1, null, Image(100)), out _));
            object packets = Get(main, "FirmwarePackets");

            foreach (string file in new[] { text, noId, fixture })
            {
                Assert.False(Import(main, file, out string message));
                Assert.False(string.IsNullOrEmpty(message));
                Assert.Same(packets, Get(main, "FirmwarePackets"));
            }
        }
    }

    static byte[] Sub(byte[] data, int offset, int count)
    {
        byte[] part = new byte[count];
        Array.Copy(data, offset, part, 0, count);
        return part;
    }

    static void AssertCrcAtEnd(byte[] packet, int offset, int count, int trailer = 0)
    {
        int crc = Crc(packet, offset, count);
        int at = packet.Length - trailer - 2;
        Assert.Equal(crc, packet[at] << 8 | packet[at + 1]);
    }
}
