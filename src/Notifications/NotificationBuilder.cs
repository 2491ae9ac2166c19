namespace EZ_DicomWatch.Notifications;

public static class NotificationBuilder
{
    public static string FormatPatientName(string? patientName)
    {
        throw new NotImplementedException();
    }

    public static string FormatStudyDate(string? studyDate)
    {
        throw new NotImplementedException();
    }

    public static string FormatModality(string? modality)
    {
        throw new NotImplementedException();
    }
}
