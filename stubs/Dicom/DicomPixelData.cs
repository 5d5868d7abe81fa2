// Replacement for fo-dicom: the image pixel module of a dataset, written as the app sets it.
using Dicom.IO.Buffer;

namespace Dicom.Imaging
{
    public sealed class PhotometricInterpretation
    {
        public static readonly PhotometricInterpretation Rgb = new PhotometricInterpretation("RGB");

        private PhotometricInterpretation(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class DicomPixelData
    {
        private readonly DicomDataset _dataset;

        private DicomPixelData(DicomDataset dataset)
        {
            _dataset = dataset;
        }

        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData)
        {
            // The newPixelData argument is ignored and no Pixel Data element is created, unlike
            // fo-dicom.
            return new DicomPixelData(dataset);
        }

        public ushort SamplesPerPixel { set { _dataset.Add(DicomTag.SamplesPerPixel, value); } }

        public PhotometricInterpretation PhotometricInterpretation { set { _dataset.Add(DicomTag.PhotometricInterpretation, value.Value); } }

        public ushort Width { set { _dataset.Add(DicomTag.Columns, value); } }

        public ushort Height { set { _dataset.Add(DicomTag.Rows, value); } }

        public ushort BitsAllocated { set { _dataset.Add(DicomTag.BitsAllocated, value); } }

        public ushort BitsStored { set { _dataset.Add(DicomTag.BitsStored, value); } }

        public ushort HighBit { set { _dataset.Add(DicomTag.HighBit, value); } }

        public ushort PixelRepresentation { set { _dataset.Add(DicomTag.PixelRepresentation, value); } }

        public ushort PlanarConfiguration { set { _dataset.Add(DicomTag.PlanarConfiguration, value); } }

        /// <summary>Writes the frame as the Pixel Data of the dataset.</summary>
        public void AddFrame(IByteBuffer data)
        {
            // Each call overwrites Pixel Data, whereas fo-dicom appends one frame per call.
            _dataset.Add(DicomTag.PixelData, data.Data);
        }
    }
}
