/*
 * Calls a native CRC routine through P/Invoke. getCRC takes no settings of its own, so the values
 * from setParameter decide how it computes. API_SetParameter must therefore be called before
 * API_GetCRC.
 */
using System;
using System.Runtime.InteropServices;

namespace BLDCMaster
{
    public class Crc32
    {
        [DllImport("CRC32DLL.dll")]
        public static extern UInt32 getCRC(byte[] data, UInt32 length);
        [DllImport("CRC32DLL.dll")]
        public static extern void setParameter(Int32 nOrder, UInt32 nPolynom, Int32 nDirect, UInt32 nCrcinit, UInt32 nCrcxor, Int32 nRefin, Int32 nRefout);
        public UInt32 API_GetCRC(byte[] data)
        {
            // Computes over the whole array, passing its length as unsigned.
            return getCRC(data, (UInt32)data.Length);
        }

        public void API_SetParameter(Int32 nOrder, UInt32 nPolynom, Int32 nDirect, UInt32 nCrcinit, UInt32 nCrcxor, Int32 nRefin, Int32 nRefout)
        {
            setParameter(nOrder, nPolynom, nDirect, nCrcinit, nCrcxor, nRefin, nRefout);
        }
    }
}
