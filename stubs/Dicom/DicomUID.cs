// Replacement for fo-dicom: UIDs, with the SOP classes and transfer syntaxes that the app and this replacement use.
using System;
using System.Numerics;

namespace Dicom
{
    public sealed class DicomUID
    {
        public static readonly DicomUID SecondaryCaptureImageStorage = new DicomUID("1.2.840.10008.5.1.4.1.1.7");
        public static readonly DicomUID StudyRootQueryRetrieveInformationModelFIND = new DicomUID("1.2.840.10008.5.1.4.1.2.2.1");
        public static readonly DicomUID ModalityWorklistInformationModelFIND = new DicomUID("1.2.840.10008.5.1.4.31");
        public static readonly DicomUID ImplicitVRLittleEndian = new DicomUID("1.2.840.10008.1.2");
        public static readonly DicomUID ExplicitVRLittleEndian = new DicomUID("1.2.840.10008.1.2.1");

        public DicomUID(string uid)
        {
            UID = uid;
        }

        public string UID { get; private set; }

        /// <summary>A new UID under the 2.25 root, made of a random UUID.</summary>
        public static DicomUID Generate()
        {
            var bytes = Guid.NewGuid().ToByteArray();
            return new DicomUID("2.25." + new BigInteger(bytes, true, true));
        }

        public static DicomUID Append(DicomUID uid, long index)
        {
            return new DicomUID(uid.UID + "." + index);
        }

        public override string ToString()
        {
            return UID;
        }
    }
}
