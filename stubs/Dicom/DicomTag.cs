// Replacement for fo-dicom: the tags that the app and this replacement use, and the tag to VR dictionary.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Dicom
{
    /// <summary>
    /// No Equals or == override is declared, so two tags with the same group and element are
    /// distinct objects here, unlike fo-dicom, and lookups go through Key instead.
    /// </summary>
    public sealed class DicomTag
    {
        public static readonly DicomTag CommandGroupLength = new DicomTag(0x0000, 0x0000, "UL");
        public static readonly DicomTag AffectedSOPClassUID = new DicomTag(0x0000, 0x0002, "UI");
        public static readonly DicomTag CommandField = new DicomTag(0x0000, 0x0100, "US");
        public static readonly DicomTag MessageID = new DicomTag(0x0000, 0x0110, "US");
        public static readonly DicomTag Priority = new DicomTag(0x0000, 0x0700, "US");
        public static readonly DicomTag CommandDataSetType = new DicomTag(0x0000, 0x0800, "US");
        public static readonly DicomTag Status = new DicomTag(0x0000, 0x0900, "US");
        public static readonly DicomTag AffectedSOPInstanceUID = new DicomTag(0x0000, 0x1000, "UI");
        public static readonly DicomTag FileMetaInformationGroupLength = new DicomTag(0x0002, 0x0000, "UL");
        public static readonly DicomTag FileMetaInformationVersion = new DicomTag(0x0002, 0x0001, "OB");
        public static readonly DicomTag MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002, "UI");
        public static readonly DicomTag MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003, "UI");
        public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010, "UI");
        public static readonly DicomTag ImplementationClassUID = new DicomTag(0x0002, 0x0012, "UI");
        public static readonly DicomTag SpecificCharacterSet = new DicomTag(0x0008, 0x0005, "CS");
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016, "UI");
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018, "UI");
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020, "DA");
        public static readonly DicomTag SeriesDate = new DicomTag(0x0008, 0x0021, "DA");
        public static readonly DicomTag AcquisitionDate = new DicomTag(0x0008, 0x0022, "DA");
        public static readonly DicomTag ContentDate = new DicomTag(0x0008, 0x0023, "DA");
        public static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030, "TM");
        public static readonly DicomTag SeriesTime = new DicomTag(0x0008, 0x0031, "TM");
        public static readonly DicomTag AcquisitionTime = new DicomTag(0x0008, 0x0032, "TM");
        public static readonly DicomTag ContentTime = new DicomTag(0x0008, 0x0033, "TM");
        public static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050, "SH");
        public static readonly DicomTag QueryRetrieveLevel = new DicomTag(0x0008, 0x0052, "CS");
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060, "CS");
        public static readonly DicomTag ConversionType = new DicomTag(0x0008, 0x0064, "CS");
        public static readonly DicomTag Manufacturer = new DicomTag(0x0008, 0x0070, "LO");
        public static readonly DicomTag InstitutionName = new DicomTag(0x0008, 0x0080, "LO");
        public static readonly DicomTag ReferringPhysicianName = new DicomTag(0x0008, 0x0090, "PN");
        public static readonly DicomTag StationName = new DicomTag(0x0008, 0x1010, "SH");
        public static readonly DicomTag StudyDescription = new DicomTag(0x0008, 0x1030, "LO");
        public static readonly DicomTag SeriesDescription = new DicomTag(0x0008, 0x103E, "LO");
        public static readonly DicomTag ManufacturerModelName = new DicomTag(0x0008, 0x1090, "LO");
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010, "PN");
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020, "LO");
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030, "DA");
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040, "CS");
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D, "UI");
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E, "UI");
        public static readonly DicomTag StudyID = new DicomTag(0x0020, 0x0010, "SH");
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011, "IS");
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013, "IS");
        public static readonly DicomTag PatientOrientation = new DicomTag(0x0020, 0x0020, "CS");
        public static readonly DicomTag ImageComments = new DicomTag(0x0020, 0x4000, "LT");
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004, "CS");
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006, "US");
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011, "US");
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100, "US");
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101, "US");
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102, "US");
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103, "US");
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010, "OB");

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        private DicomTag(ushort group, ushort element, string vr) : this(group, element)
        {
            VR = vr;
        }

        public ushort Group { get; private set; }

        public ushort Element { get; private set; }

        internal string VR { get; private set; }

        internal uint Key
        {
            get { return ((uint)Group << 16) | Element; }
        }
    }

    public sealed class DicomDictionary
    {
        public static readonly DicomDictionary Default = new DicomDictionary();

        private readonly Dictionary<uint, string> _entries = new Dictionary<uint, string>();

        private DicomDictionary()
        {
            // Only the public static DicomTag fields above get entries, so a tag made with the
            // public constructor has no VR here and reads as UN.
            foreach (var field in typeof(DicomTag).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var tag = (DicomTag)field.GetValue(null);
                _entries[tag.Key] = tag.VR;
            }
        }

        /// <summary>The VR of a tag; UN when the tag is not in the dictionary.</summary>
        public string this[DicomTag tag]
        {
            get
            {
                string vr;
                // Returns the VR as a string, and UN for an unlisted tag, whereas fo-dicom's
                // indexer returns a dictionary entry.
                return _entries.TryGetValue(tag.Key, out vr) ? vr : "UN";
            }
        }
    }
}
