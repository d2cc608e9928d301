/*
 * Bit flags for a memory access: read and write permission, a warning bit for each, a bit
 * forbidding access, and execute and stack markers.
 */
using System;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Machine.Processing
{
    [Flags]
    public enum CentralProcessorMemoryFlags
    {
        None = 0b0000_0000,
        Write = 0b0000_0001,
        Read = 0b0000_0010,
        ReadWrite = CentralProcessorMemoryFlags.Read | CentralProcessorMemoryFlags.Write,
        ReadWarning = 0b0000_0100,
        WriteWarning = 0b0000_1000,
        AccessNotAllowed = 0b0001_0000,
        Execute = 0b0010_0000,
        Stack = 0b0100_0000,
        /// <summary>
        /// Check is 0b0000_1100, so HasFlag(Check) needs both warnings set, while a nonzero mask
        /// test catches either.
        /// </summary>
        Check = CentralProcessorMemoryFlags.ReadWarning | CentralProcessorMemoryFlags.WriteWarning
    }
}
