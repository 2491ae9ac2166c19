/*
 * Carries study search criteria, with the page defaulting to 1 and the size to 20. It offers both
 * a single Modality and a Modalities list.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class StudyQueryFilter
{
    public string? PatientName { get; set; }
    public string? PatientId { get; set; }
    public string? Modality { get; set; }
    public IReadOnlyList<string>? Modalities { get; set; }
    public string? StudyDateFrom { get; set; }
    public string? StudyDateTo { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
