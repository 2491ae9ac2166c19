using System.Windows;
using EZ_DicomWatch.Services;

namespace EZ_DicomWatch.Tray;

public sealed class StudyImageListWindow : Window
{
    public StudyImageListWindow(MediaInfoListService mediaInfoList, StudyArchiveService archiveService)
    {
        throw new NotImplementedException();
    }
}
