/*
 * Holds one block of 240 data bytes with its offset, end-of-block flag and memory section, carried
 * through Core in the order offset, data, flag, section by Read and in the same order by Write.
 */
namespace Gardezo.IVACore.ProtoMan
{
    #region FileData

    public class FileData
    {

        public readonly byte[]   Data = new byte[240];

        public uint           Offset;
        public bool           EndBlock;
        public MemorySection  Section;

        #region Serialisation

        internal FileData Read(Core _Core)
        {
            this.Offset = _Core.ReadUInt32();
            // Exactly 240 bytes are always transferred, and the readonly array is refilled in
            // place.
            for (int idx = 0; idx < 240; ++idx) this.Data[idx] = _Core.ReadByte();
            this.EndBlock = _Core.ReadBool();
            this.Section = (MemorySection)_Core.ReadByte();
            return this;
        }

        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(this.Offset);
            for (int idx = 0; idx < 240; ++idx) _Core.WriteByte(this.Data[idx]);
            _Core.WriteBool(this.EndBlock);
            _Core.WriteByte((byte)this.Section);
        }

        #endregion

    }

    #endregion

}
