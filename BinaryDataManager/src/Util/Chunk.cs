namespace BinaryDataManager.Util
{
    /// <summary>
    /// A piece of a download: its bytes, the file offset they start at and the offset just past them.
    /// </summary>
    public class Chunk
    {
        private readonly byte[] buffer;
        private readonly int offset;
        private readonly int endByte;

        public Chunk(byte[] buffer, int offset, int endByte)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.endByte = endByte;
        }

        public byte[] getChunkBuffer()
        {
            return buffer;
        }

        public int getOffset()
        {
            return offset;
        }

        public int getEndByte()
        {
            return endByte;
        }
    }
}
