/*
 * Choices for panoramic building: the reconstruction algorithm and the projection mode.
 */
namespace EZ_DicomWatch.Dicom.PanoramicBuilder;

public enum PanoramicAlgorithm
{
    Cpr
}

public enum ProjectionMode
{
    Opg,
    Mip,
    Min,
    Mean,
    SoftMip
}
