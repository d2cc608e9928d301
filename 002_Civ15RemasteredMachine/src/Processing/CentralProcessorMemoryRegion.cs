/*
 * Describes a block of linear memory by its start, size and access flags, and answers whether an
 * address range lies fully inside it or touches it. The segment and offset constructors turn their
 * pair into a linear address through CentralProcessor.AsLinearAddress and default to read-write.
 */
namespace Civ_1_5_Remastered.Machine.Processing
{
    public class CentralProcessorMemoryRegion
    {
        private uint begin;
        private uint magnitude;
        private CentralProcessorMemoryFlags permissionMarkers;

        public CentralProcessorMemoryRegion(ushort section, ushort displacement, uint extent)
            : this(CentralProcessor.AsLinearAddress(section, displacement), extent, CentralProcessorMemoryFlags.ReadWrite)
        {
        }

        public CentralProcessorMemoryRegion(ushort section, ushort displacement, uint extent, CentralProcessorMemoryFlags permission)
            : this(CentralProcessor.AsLinearAddress(section, displacement), extent, permission)
        {
        }

        public CentralProcessorMemoryRegion(uint begin, uint extent, CentralProcessorMemoryFlags permission)
        {
            this.begin = begin;
            this.magnitude = extent;
            this.permissionMarkers = permission;
        }

        public CentralProcessorMemoryFlags PermissionMarkers
        {
            get { return this.permissionMarkers; }
            set { this.permissionMarkers = value; }
        }

        public uint Origin
        {
            get { return this.begin; }
            set { this.begin = value; }
        }

        public uint Extent
        {
            get { return this.magnitude; }
            set { this.magnitude = value; }
        }

        /// <summary>
        /// Inclusive last address. Setting it keeps Origin and recomputes Extent.
        /// </summary>
        public uint Finish
        {
            get { return this.begin + this.magnitude - 1; }
            set { this.magnitude = value - this.begin + 1; }
        }

        public bool VerifyLimits(uint location)
        {
            return VerifyLimits(location, 1);
        }

        /// <summary>
        /// True only if the whole range fits. With Origin 0x1000 and Extent 0x100, location 0x10F0
        /// fits for extent 0x10 (last address 0x10FF) but not for extent 0x11 (last address
        /// 0x1100).
        /// </summary>
        public bool VerifyLimits(uint location, uint extent)
        {
            if(location >= this.begin && location + extent - 1 < this.begin + this.magnitude)
                return true;
            return false;
        }

        /// <summary>
        /// True if the range starts inside the region, or if it starts no later than the region's
        /// last address and ends at or after the region's start.
        /// </summary>
        public bool VerifyOverlap(uint location, uint extent)
        {
            if((location >= this.begin && location < this.begin + this.magnitude) ||
                (location <= this.begin + this.magnitude - 1 && location + extent - 1 >= this.begin))
                return true;
            return false;
        }

        public override string ToString()
        {
            return $"0x{Origin:x8} - {Finish:x8} ({Extent:x8})";
        }
    }
}
