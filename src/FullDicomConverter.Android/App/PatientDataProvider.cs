/*
 * Numeric codes for the sources from which patient data or a study destination can be chosen.
 */
namespace FullDicomConverter.Android
{
    public enum PatientDataProvider
    {
        None = 0,
        Pacs1 = 1,
        Pacs2 = 2,
        Ris1 = 3,
        Ris2 = 4,
        His = 5,
        Custom = 6
    }
}
