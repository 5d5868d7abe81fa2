// Replacement for fo-dicom: DICOM Part 10 files (preamble, DICM, group 0002 and the dataset, explicit VR little endian).
using System.IO;
using System.Text;

namespace Dicom
{
    public class DicomFile
    {
        internal static readonly DicomUID ImplementationClassUID = new DicomUID("2.25.171389617423164296611416632404924616457");

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; private set; }

        public void Save(string fileName)
        {
            var meta = new DicomDataset()
                .Add<byte>(DicomTag.FileMetaInformationVersion, 0, 1)
                .Add(DicomTag.MediaStorageSOPClassUID, Dataset.Get(DicomTag.SOPClassUID, string.Empty))
                .Add(DicomTag.MediaStorageSOPInstanceUID, Dataset.Get(DicomTag.SOPInstanceUID, string.Empty))
                .Add(DicomTag.TransferSyntaxUID, DicomUID.ExplicitVRLittleEndian)
                .Add(DicomTag.ImplementationClassUID, ImplementationClassUID)
                .Encode(true);
            using (var writer = new BinaryWriter(File.Create(fileName)))
            {
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                writer.Write(new DicomDataset().Add(DicomTag.FileMetaInformationGroupLength, (uint)meta.Length).Encode(true));
                writer.Write(meta);
                // The dataset is always written as explicit VR little endian, while fo-dicom's
                // Save writes it in the dataset's own transfer syntax.
                writer.Write(Dataset.Encode(true));
            }
        }

        public static DicomFile Open(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                reader.ReadBytes(128);
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                {
                    throw new InvalidDataException("Not a DICOM Part 10 file: " + fileName);
                }
                var length = DicomDataset.Read(reader, true, reader.BaseStream.Position + 12).GetNumber(DicomTag.FileMetaInformationGroupLength);
                var meta = DicomDataset.Read(reader, true, reader.BaseStream.Position + length);
                // Only implicit VR little endian is told apart here; every other transfer syntax
                // is read as explicit VR, unlike fo-dicom.
                var explicitVR = meta.Get(DicomTag.TransferSyntaxUID, string.Empty) != DicomUID.ImplicitVRLittleEndian.UID;
                return new DicomFile(DicomDataset.Read(reader, explicitVR, reader.BaseStream.Length));
            }
        }
    }
}
