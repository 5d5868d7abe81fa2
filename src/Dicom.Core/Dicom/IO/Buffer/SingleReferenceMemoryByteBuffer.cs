using System;

namespace Dicom.IO.Buffer
{
    /// <summary>
    /// Byte buffer that holds a reference to a memory buffer.
    /// </summary>
    public sealed class SingleReferenceMemoryByteBuffer : IByteBuffer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:Dicom.IO.Buffer.SingleReferenceMemoryByteBuffer"/> class.
        /// </summary>
        /// <param name="data">Memory buffer to hold the data.</param>
        public SingleReferenceMemoryByteBuffer(byte[] data)
        {
            // The array is stored as given, not copied, so later changes to it show through Data
            // and Size.
            Data = data;
        }

        /// <summary>
        /// Flag if buffer is held in memory.
        /// </summary>
        public bool IsMemory
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Data in buffer
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Size of data in buffer
        /// </summary>
        public uint Size
        {
            get
            {
                return (uint)Data.Length;
            }
        }
        
        /// <summary>
        /// Returns a byte array from the buffer.
        /// </summary>
        /// <param name="offset">Offset within buffer.</param>
        /// <param name="count">Number of bytes to return in array.</param>
        /// <returns>Byte array</returns>
        public byte[] GetByteRange(int offset, int count)
        {
            // When the whole buffer is requested, the stored array itself is returned, so writes
            // by the caller change this buffer.
            if (offset == 0 && count == Size)
            {
                return Data;
            }
            // Otherwise a new array of count bytes is filled, and Array.Copy throws if offset plus
            // count runs past the end of Data.
            var buffer = new byte[count];
            Array.Copy(Data, offset, buffer, 0, count);
            return buffer;
        }
    }
}
