using System;
using System.Collections.Generic;

namespace Civ_1_5_Remastered.Machine.Processing
{
    /// <summary>
    /// The 1 MiB memory of the machine (CentralProcessor.Storage): the zones the program set up,
    /// the free conventional memory, and the overlays that keep parts of memory in the game's own
    /// arrays. Addresses wrap at 20 bits. These accessors are raw: they deliver no interrupt and
    /// report no zone, but every byte goes through the overlay that covers it.
    /// </summary>
    public class CentralProcessorMemory
    {
        private const uint Magnitude = 0x100000;

        private readonly byte[] content = new byte[Magnitude];
        /// <summary>
        /// For each address, 0 when plain memory holds the byte, otherwise the position in
        /// attachments plus 1 of the overlay that holds it.
        /// </summary>
        private readonly ushort[] coverage = new ushort[Magnitude];
        private readonly List<Attachment> attachments = new List<Attachment>();
        private readonly List<CentralProcessorMemoryRegion> storageZones = new List<CentralProcessorMemoryRegion>();
        private readonly CentralProcessorMemoryRegion unusedStorage;

        /// <summary>
        /// Starts with one zone, the low memory below the program segment prefix at 0xFF00, and
        /// the memory from there to the top of conventional memory (0x9FFFF) free.
        /// </summary>
        public CentralProcessorMemory()
        {
            this.storageZones.Add(new CentralProcessorMemoryRegion(0, 0xFF00, CentralProcessorMemoryFlags.ReadWrite));
            this.unusedStorage = new CentralProcessorMemoryRegion(0xFF00, 0xA0000 - 0xFF00, CentralProcessorMemoryFlags.ReadWrite);
        }

        /// <summary>
        /// The live list of zones: the processor reads their permissions at each access, so
        /// callers may add zones and change them at any time.
        /// </summary>
        public List<CentralProcessorMemoryRegion> StorageZones
        {
            get { return this.storageZones; }
        }

        /// <summary>
        /// The free conventional memory; Finish is the top of memory and never moves.
        /// </summary>
        public CentralProcessorMemoryRegion UnusedStorage
        {
            get { return this.unusedStorage; }
        }

        /// <summary>
        /// Appends one zone for the chunk and takes it out of the free memory, whose start moves
        /// past the chunk's end.
        /// </summary>
        public void ReserveStorageChunk(uint linearAddress, uint extent, CentralProcessorMemoryFlags permission)
        {
            this.storageZones.Add(new CentralProcessorMemoryRegion(linearAddress, extent, permission));
            if(linearAddress + extent > this.unusedStorage.Origin)
                this.LeaveFreeFrom(linearAddress + extent);
        }

        /// <summary>
        /// Resizes the memory block that starts at the section to the given paragraphs, as the
        /// operating system's resize service does: the free memory then starts where the block
        /// ends. The zones stay as they are.
        /// </summary>
        public void RescaleStorageChunk(ushort section, ushort paragraphs)
        {
            this.LeaveFreeFrom(CentralProcessor.AsLinearAddress(section, 0) + ((uint)paragraphs << 4));
        }

        /// <summary>
        /// Copies the bytes memory holds now into the array, which from then on holds those
        /// addresses for every access.
        /// </summary>
        public void AttachOverlay(uint linearAddress, byte[] content)
        {
            for(int place = 0; place < content.Length; place++)
                content[place] = this.PullByte(linearAddress + (uint)place);
            this.Cover(new Attachment(linearAddress, content, null), content.Length);
        }

        /// <summary>
        /// Writes the bytes memory holds now into the overlay, which from then on reads and
        /// writes those addresses for every access.
        /// </summary>
        public void AttachOverlay(uint linearAddress, IMemoryOverlay overlay)
        {
            for(int place = 0; place < overlay.Length; place++)
                overlay.Write(place, this.PullByte(linearAddress + (uint)place));
            this.Cover(new Attachment(linearAddress, null, overlay), overlay.Length);
        }

        /// <summary>
        /// The array attached at exactly this address, or null when none starts there.
        /// </summary>
        public byte[] OverlayAt(uint linearAddress)
        {
            int slot = this.coverage[linearAddress & (Magnitude - 1)];
            if(slot == 0 || this.attachments[slot - 1].Origin != linearAddress)
                return null;
            return this.attachments[slot - 1].Content;
        }

        public byte PullByte(uint linearAddress)
        {
            linearAddress &= Magnitude - 1;
            int slot = this.coverage[linearAddress];
            if(slot == 0)
                return this.content[linearAddress];
            Attachment attachment = this.attachments[slot - 1];
            int place = (int)((linearAddress - attachment.Origin) & (Magnitude - 1));
            return attachment.Content != null ? attachment.Content[place] : attachment.Overlay.Read(place);
        }

        public byte PullByte(ushort section, ushort displacement)
        {
            return this.PullByte(CentralProcessor.AsLinearAddress(section, displacement));
        }

        public void EmitByte(uint linearAddress, byte amount)
        {
            linearAddress &= Magnitude - 1;
            int slot = this.coverage[linearAddress];
            if(slot == 0)
            {
                this.content[linearAddress] = amount;
                return;
            }
            Attachment attachment = this.attachments[slot - 1];
            int place = (int)((linearAddress - attachment.Origin) & (Magnitude - 1));
            if(attachment.Content != null)
                attachment.Content[place] = amount;
            else
                attachment.Overlay.Write(place, amount);
        }

        public void EmitByte(ushort section, ushort displacement, byte amount)
        {
            this.EmitByte(CentralProcessor.AsLinearAddress(section, displacement), amount);
        }

        /// <summary>
        /// Little-endian: the low byte at the address, the high byte after it.
        /// </summary>
        public void EmitWord(uint linearAddress, ushort value)
        {
            this.EmitByte(linearAddress, (byte)value);
            this.EmitByte(linearAddress + 1, (byte)(value >> 8));
        }

        public void EmitChunk(uint linearAddress, byte[] source, int start, int length)
        {
            for(int index = 0; index < length; index++)
                this.EmitByte(linearAddress + (uint)index, source[start + index]);
        }

        public void ReadChunk(uint linearAddress, byte[] target, int start, int length)
        {
            for(int index = 0; index < length; index++)
                target[start + index] = this.PullByte(linearAddress + (uint)index);
        }

        private void LeaveFreeFrom(uint linearAddress)
        {
            uint finish = this.unusedStorage.Finish;
            this.unusedStorage.Origin = Math.Min(linearAddress, finish + 1);
            this.unusedStorage.Finish = finish;
        }

        private void Cover(Attachment attachment, int length)
        {
            this.attachments.Add(attachment);
            for(int place = 0; place < length; place++)
                this.coverage[(attachment.Origin + (uint)place) & (Magnitude - 1)] = (ushort)this.attachments.Count;
        }

        /// <summary>
        /// One attached overlay: an array or an IMemoryOverlay, whichever is not null.
        /// </summary>
        private sealed record Attachment(uint Origin, byte[] Content, IMemoryOverlay Overlay);
    }
}
