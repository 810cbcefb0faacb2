using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches the forms' private members as their own handlers do, and builds packed firmware files.
/// </summary>
static class TestSupport
{
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static object Get(object o, string name)
    {
        return o.GetType().GetField(name, Members).GetValue(o);
    }

    public static void Set(object o, string name, object value)
    {
        o.GetType().GetField(name, Members).SetValue(o, value);
    }

    public static object Call(object o, string name, params object[] args)
    {
        try
        {
            return o.GetType().GetMethod(name, Members).Invoke(o, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException;
        }
    }

    /// <summary>
    /// A packed firmware file: gzip of FWUP, the type, the version and a 0, for MASTER the loader
    /// length (little-endian) and the loader, then the image.
    /// </summary>
    public static string WriteCyfp(string folder, byte type, string loader, byte[] image)
    {
        MemoryStream body = new MemoryStream();
        byte[] head = Encoding.ASCII.GetBytes("FWUP" + (char)type + "V1.2.3\0");
        body.Write(head, 0, head.Length);
        if (loader != null)
        {
            body.Write(BitConverter.GetBytes(loader.Length), 0, 4);
            body.Write(Encoding.ASCII.GetBytes(loader), 0, loader.Length);
        }
        body.Write(image, 0, image.Length);
        return WriteGzip(Path.Combine(folder, "fw" + type + ".cyfp"), body.ToArray());
    }

    public static string WriteGzip(string path, byte[] data)
    {
        using (GZipStream gzip = new GZipStream(File.Create(path), CompressionMode.Compress))
        {
            gzip.Write(data, 0, data.Length);
        }
        return path;
    }

    public static byte[] Image(int length)
    {
        byte[] image = new byte[length];
        new Random(length).NextBytes(image);
        return image;
    }

    public static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fwup-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// CRC-16/XMODEM, the checksum of the receiver link, written apart from the program's own.
    /// </summary>
    public static int Crc(byte[] data, int offset, int count)
    {
        int crc = 0;
        for (int i = offset; i < offset + count; i++)
        {
            for (int bit = 7; bit >= 0; bit--)
            {
                bool top = ((crc >> 15) & 1) != ((data[i] >> bit) & 1);
                crc = (crc << 1) & 0xFFFF;
                if (top)
                {
                    crc ^= 0x1021;
                }
            }
        }
        return crc;
    }

    /// <summary>
    /// Runs the window's messages, as Application.Run would, until done or the time is up.
    /// </summary>
    public static void PumpUntil(Func<bool> done, int timeoutMs)
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
        Assert.True(done(), "timed out");
    }
}
