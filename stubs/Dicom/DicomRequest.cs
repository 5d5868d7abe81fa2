// Replacement for fo-dicom: the C-FIND and C-STORE requests that the app sends, and the C-FIND response.
namespace Dicom.Network
{
    public enum DicomPriority
    {
        /// <summary>
        /// Only Medium exists here, while fo-dicom also has Low and High.
        /// </summary>
        Medium = 0x0000
    }

    public abstract class DicomRequest
    {
        protected DicomRequest(DicomUID sopClassUid, ushort commandField, DicomPriority priority, DicomDataset dataset)
        {
            SOPClassUID = sopClassUid;
            Dataset = dataset;
            Command = new DicomDataset()
                .Add(DicomTag.AffectedSOPClassUID, sopClassUid)
                .Add(DicomTag.CommandField, commandField)
                .Add(DicomTag.Priority, (ushort)priority);
        }

        public DicomUID SOPClassUID { get; private set; }

        public DicomDataset Dataset { get; private set; }

        internal DicomDataset Command { get; private set; }

        internal virtual void PostResponse(uint status, DicomDataset dataset)
        {
        }
    }

    public class DicomCFindRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCFindRequest request, DicomCFindResponse response);

        private DicomCFindRequest(DicomUID sopClassUid, DicomDataset dataset)
            : base(sopClassUid, 0x0020, DicomPriority.Medium, dataset)
        {
        }

        public ResponseDelegate OnResponseReceived;

        /// <summary>
        /// Takes only a patient name, where fo-dicom's version also takes other optional filters.
        /// </summary>
        public static DicomCFindRequest CreateStudyQuery(string patientName)
        {
            return new DicomCFindRequest(DicomUID.StudyRootQueryRetrieveInformationModelFIND, PatientKeys(patientName)
                .Add(DicomTag.QueryRetrieveLevel, "STUDY")
                .Add(DicomTag.StudyInstanceUID, string.Empty));
        }

        public static DicomCFindRequest CreateWorklistQuery(string patientName)
        {
            return new DicomCFindRequest(DicomUID.ModalityWorklistInformationModelFIND, PatientKeys(patientName));
        }

        private static DicomDataset PatientKeys(string patientName)
        {
            return new DicomDataset()
                .Add(DicomTag.PatientID, string.Empty)
                .Add(DicomTag.PatientName, patientName)
                .Add(DicomTag.PatientSex, string.Empty)
                .Add(DicomTag.PatientBirthDate, string.Empty);
        }

        /// <summary>Hands each pending response, with its dataset, to OnResponseReceived.</summary>
        internal override void PostResponse(uint status, DicomDataset dataset)
        {
            // Only pending statuses with a dataset reach the handler, whereas fo-dicom also calls
            // it for the final response.
            if ((status & 0xFF00) == 0xFF00 && dataset != null && OnResponseReceived != null)
            {
                OnResponseReceived(this, new DicomCFindResponse(dataset));
            }
        }
    }

    public class DicomCFindResponse
    {
        public DicomCFindResponse(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; private set; }
    }

    public class DicomCStoreRequest : DicomRequest
    {
        public DicomCStoreRequest(DicomFile file, DicomPriority priority)
            : base(new DicomUID(file.Dataset.Get(DicomTag.SOPClassUID, string.Empty)), 0x0001, priority, file.Dataset)
        {
            Command.Add(DicomTag.AffectedSOPInstanceUID, file.Dataset.Get(DicomTag.SOPInstanceUID, string.Empty));
        }
    }
}
