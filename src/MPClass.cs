using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MPClassNameSpace
{
    /// <summary>
    /// Owns one native NMEA block, parses sentences into it through Module1 and hands out the
    /// readings that the workers use through Module1's accessors.
    /// </summary>
    internal unsafe class MPClass
    {
        private NMEA* nmea;

        public MPClass()
        {
            nmea = (NMEA*)Marshal.AllocHGlobal(sizeof(NMEA)).ToPointer();
            for (int i = 0; i < sizeof(NMEA); i++)
            {
                ((byte*)nmea)[i] = 0;
            }
            Module1.ResetGllData(Module1.GetGll(nmea));
            Module1.ResetGsaData(Module1.GetGsa(nmea));
            Module1.ResetGsvData(Module1.GetGsv(nmea));
            Module1.ResetRmcData(Module1.GetRmc(nmea));
            Module1.ResetVtgData(Module1.GetVtg(nmea));
        }

        ~MPClass()
        {
            // Releases the station id text that the last GGA left in the block.
            Module1.ResetNmeaGga(nmea);
            Marshal.FreeHGlobal(new IntPtr(nmea));
        }

        public NMEA.MsgType Parse(string Sentence)
        {
            byte[] text = Encoding.ASCII.GetBytes(Sentence + "\0");
            fixed (byte* p = text)
            {
                return Module1.ParseNmea(nmea, (sbyte*)p);
            }
        }

        public GGA.GGAQuality Quality
        {
            get { return Module1.GetGgaQuality(nmea); }
        }

        /// <summary>
        /// The satellites collected from the last GSV group.
        /// </summary>
        public int SatelliteCount
        {
            get { return Module1.GetGsvSatelliteCount(nmea); }
        }

        public int GetSatelliteId(int Index)
        {
            return Module1.GetSatelliteId(nmea, Index);
        }

        public int GetSatelliteSnr(int Index)
        {
            return Module1.GetSatelliteSnr(nmea, Index);
        }
    }
}
