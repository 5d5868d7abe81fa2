// Replacement for fo-dicom: the byte buffer that src/Dicom.Core/.../SingleReferenceMemoryByteBuffer.cs implements.
namespace Dicom.IO.Buffer
{
    public interface IByteBuffer
    {
        bool IsMemory { get; }

        byte[] Data { get; }

        uint Size { get; }

        byte[] GetByteRange(int offset, int count);
    }
}
