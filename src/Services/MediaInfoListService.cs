/*
 * Builds paged lists of media items for three categories: CT volumes, panoramic images and planar
 * photos. Each category queries the database for candidate studies, filters them by modality,
 * turns each study into a category-specific item and then sorts and pages the result. A panoramic
 * item comes either from a native panoramic study or from a CT study whose panoramic export is
 * done or expected. Readiness comes from archived volume metadata, photo export manifests and
 * panoramic export status, each read from the injected services. Building a native panoramic item
 * can also schedule a planar photo export, so a list query may start background work.
 */
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Notifications;

namespace EZ_DicomWatch.Services;

/// <summary>
/// Holds no mutable state besides its injected services, so concurrent queries share only what
/// those services share.
/// </summary>
public sealed class MediaInfoListService
{
    /// <summary>
    /// Modalities treated as device-native panoramic studies; IsNativePanoramic and the panoramic
    /// candidate query both use this list.
    /// </summary>
    private static readonly string[] NativePanoramicModalities = ["DX", "PX"];
    private static readonly string[] CtModalities = ["CT"];
    /// <summary>
    /// Modalities queried as planar photo candidates and checked again by IsPlanarPhotoCandidate.
    /// </summary>
    private static readonly string[] PlanarPhotoCandidateModalities = ["CR", "IO"];
    /// <summary>
    /// Page size for every candidate query; only the first page of this size is requested, so at
    /// most this many studies per modality set are considered.
    /// </summary>
    private const int CandidateScanLimit = 2000;
    private readonly SqliteDatabase _database;
    private readonly StudyArchiveService _archiveService;
    private readonly StudyPhotoExportService _photoExportService;

    public MediaInfoListService(SqliteDatabase database, StudyArchiveService archiveService, StudyPhotoExportService photoExportService)
    {
        _database = database;
        _archiveService = archiveService;
        _photoExportService = photoExportService;
    }

    /// <summary>
    /// Adjusts the filter's Page and PageSize in place, so the caller sees the adjusted values. For
    /// example, page -2 becomes 1, a page size of 0 becomes 1 and a page size of 500 becomes 100.
    /// </summary>
    public async Task<MediaInfoListResponse> QueryAsync(MediaInfoQueryFilter filter, CancellationToken cancellationToken = default)
    {
        // Any category string that MediaCategories cannot parse is treated as "all" rather than
        // rejected.
        if (!MediaCategories.TryParse(filter.Category, out var requestedCategory))
        {
            requestedCategory = "all";
        }

        filter.Page = Math.Max(1, filter.Page);
        filter.PageSize = Math.Clamp(filter.PageSize, 1, 100);

        // A parsed category other than ct, panoramic or photo also lands in the all-categories
        // branch.
        return requestedCategory switch
        {
            "ct" => await QuerySingleCategoryAsync(filter, "ct", cancellationToken).ConfigureAwait(false),
            "panoramic" => await QuerySingleCategoryAsync(filter, "panoramic", cancellationToken).ConfigureAwait(false),
            "photo" => await QuerySingleCategoryAsync(filter, "photo", cancellationToken).ConfigureAwait(false),
            _ => await QueryAllCategoriesAsync(filter, cancellationToken).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Builds, filters, sorts and pages one category, then mirrors the same page into a one-entry
    /// Categories list so callers can read either shape.
    /// </summary>
    private async Task<MediaInfoListResponse> QuerySingleCategoryAsync(MediaInfoQueryFilter filter, string category, CancellationToken cancellationToken)
    {
        var items = await BuildCategoryItemsAsync(filter, category, cancellationToken).ConfigureAwait(false);
        // The ready filter runs before sorting and counting, so TotalCount counts only ready
        // items.
        if (filter.ReadyOnly)
        {
            items = items.Where(item => item.Ready).ToList();
        }

        items = SortItems(items);
        var totalCount = items.Count;
        var pageItems = Paginate(items, filter.Page, filter.PageSize);
        // First throws if MediaCategories.Definitions has no entry for this category, so every
        // category passed here must be defined there.
        var definition = MediaCategories.Definitions.First(d => d.Category == category);

        return new MediaInfoListResponse
        {
            Category = category,
            Items = pageItems,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize,
            Categories =
            [
                new MediaInfoCategoryPage
                {
                    Category = category,
                    Label = definition.Label,
                    Items = pageItems,
                    TotalCount = totalCount,
                    Page = filter.Page,
                    PageSize = filter.PageSize
                }
            ]
        };
    }

    /// <summary>
    /// Builds all three categories one after another, each from its own database queries. The same
    /// page number is applied to each category separately, so page 2 with size 10 returns items 11
    /// to 20 of each list.
    /// </summary>
    private async Task<MediaInfoListResponse> QueryAllCategoriesAsync(MediaInfoQueryFilter filter, CancellationToken cancellationToken)
    {
        var ctItems = await BuildCategoryItemsAsync(filter, "ct", cancellationToken).ConfigureAwait(false);
        var panoramicItems = await BuildCategoryItemsAsync(filter, "panoramic", cancellationToken).ConfigureAwait(false);
        var photoItems = await BuildCategoryItemsAsync(filter, "photo", cancellationToken).ConfigureAwait(false);

        if (filter.ReadyOnly)
        {
            ctItems = ctItems.Where(item => item.Ready).ToList();
            panoramicItems = panoramicItems.Where(item => item.Ready).ToList();
            photoItems = photoItems.Where(item => item.Ready).ToList();
        }

        ctItems = SortItems(ctItems);
        panoramicItems = SortItems(panoramicItems);
        photoItems = SortItems(photoItems);

        var ctPage = Paginate(ctItems, filter.Page, filter.PageSize);
        var panoramicPage = Paginate(panoramicItems, filter.Page, filter.PageSize);
        var photoPage = Paginate(photoItems, filter.Page, filter.PageSize);
        // The combined total is the sum of the three filtered counts. A CT study that also
        // qualifies as a derived panoramic is counted in both CT and panoramic.
        var totalCount = ctItems.Count + panoramicItems.Count + photoItems.Count;

        // Labels are written out here rather than looked up in MediaCategories.Definitions as the
        // single-category path does.
        var pages = new[]
        {
            new MediaInfoCategoryPage { Category = "ct", Label = "CT", Items = ctPage, TotalCount = ctItems.Count, Page = filter.Page, PageSize = filter.PageSize },
            new MediaInfoCategoryPage { Category = "panoramic", Label = "全景片", Items = panoramicPage, TotalCount = panoramicItems.Count, Page = filter.Page, PageSize = filter.PageSize },
            new MediaInfoCategoryPage { Category = "photo", Label = "CR照片", Items = photoPage, TotalCount = photoItems.Count, Page = filter.Page, PageSize = filter.PageSize }
        };

        // The combined Items list is CT page, then panoramic page, then photo page, so it can hold
        // up to three times PageSize entries.
        return new MediaInfoListResponse
        {
            Category = "all",
            Items = ctPage.Concat(panoramicPage).Concat(photoPage).ToList(),
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize,
            Categories = pages
        };
    }

    /// <summary>
    /// Awaits each study's builder in turn. Builders return null for studies that do not qualify,
    /// and those are dropped, so the list can be shorter than the candidate list.
    /// </summary>
    private async Task<List<MediaInfoItem>> BuildCategoryItemsAsync(MediaInfoQueryFilter filter, string category, CancellationToken cancellationToken)
    {
        var studies = await LoadCandidateStudiesAsync(filter, category, cancellationToken).ConfigureAwait(false);
        var items = new List<MediaInfoItem>(studies.Count);

        foreach (var study in studies)
        {
            // Checks cancellation between studies, because one query can build up to thousands of
            // items.
            cancellationToken.ThrowIfCancellationRequested();
            var item = category switch
            {
                "ct" => await BuildCtItemAsync(study, cancellationToken).ConfigureAwait(false),
                "panoramic" => await BuildPanoramicItemAsync(study, cancellationToken).ConfigureAwait(false),
                "photo" => await BuildPlanarPhotoItemAsync(study, cancellationToken).ConfigureAwait(false),
                _ => null
            };

            if (item is not null)
            {
                items.Add(item);
            }
        }

        return items;
    }

    /// <summary>
    /// CT and photo candidates come from one modality query each. Any other category gets the
    /// panoramic path, which merges native panoramic studies with CT studies that pass the
    /// CBCT-derived check.
    /// </summary>
    private async Task<List<StudyRecord>> LoadCandidateStudiesAsync(MediaInfoQueryFilter filter, string category, CancellationToken cancellationToken)
    {
        if (category == "ct")
        {
            var ct = await _database.QueryStudiesAsync(new StudyQueryFilter
            {
                PatientName = filter.PatientName,
                PatientId = filter.PatientId,
                StudyDateFrom = filter.StudyDateFrom,
                StudyDateTo = filter.StudyDateTo,
                Modalities = CtModalities,
                Page = 1,
                PageSize = CandidateScanLimit
            }, cancellationToken).ConfigureAwait(false);

            // Filters again by exact CT modality, so only studies whose recorded modality equals
            // CT (ignoring case) remain.
            return ct.Items.Where(IsCtCandidate).ToList();
        }

        if (category == "photo")
        {
            var photo = await _database.QueryStudiesAsync(new StudyQueryFilter
            {
                PatientName = filter.PatientName,
                PatientId = filter.PatientId,
                StudyDateFrom = filter.StudyDateFrom,
                StudyDateTo = filter.StudyDateTo,
                Modalities = PlanarPhotoCandidateModalities,
                Page = 1,
                PageSize = CandidateScanLimit
            }, cancellationToken).ConfigureAwait(false);

            return photo.Items.Where(IsPlanarPhotoCandidate).ToList();
        }

        // Panoramic candidates need two queries: one for native panoramic modalities and one for
        // CT, so that derived panoramics can be added.
        var nativeResult = await _database.QueryStudiesAsync(new StudyQueryFilter
        {
            PatientName = filter.PatientName,
            PatientId = filter.PatientId,
            StudyDateFrom = filter.StudyDateFrom,
            StudyDateTo = filter.StudyDateTo,
            Modalities = NativePanoramicModalities,
            Page = 1,
            PageSize = CandidateScanLimit
        }, cancellationToken).ConfigureAwait(false);

        var ctResult = await _database.QueryStudiesAsync(new StudyQueryFilter
        {
            PatientName = filter.PatientName,
            PatientId = filter.PatientId,
            StudyDateFrom = filter.StudyDateFrom,
            StudyDateTo = filter.StudyDateTo,
            Modalities = CtModalities,
            Page = 1,
            PageSize = CandidateScanLimit
        }, cancellationToken).ConfigureAwait(false);

        // Keys on StudyInstanceUid ignoring case, so a study returned by both queries appears
        // once; a CT entry written later replaces a native entry with the same key.
        var merged = new Dictionary<string, StudyRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var study in nativeResult.Items)
        {
            merged[study.StudyInstanceUid] = study;
        }

        foreach (var study in ctResult.Items)
        {
            // Runs the async derived-panoramic check for every CT candidate, which can read a
            // manifest for each one. BuildPanoramicItemAsync runs the same check again later.
            if (await IsCbctDerivedPanoramicAsync(study, cancellationToken).ConfigureAwait(false))
            {
                merged[study.StudyInstanceUid] = study;
            }
        }

        // Dictionary order is not relied on, because SortItems reorders the list afterwards.
        return merged.Values.ToList();
    }

    /// <summary>
    /// Returns null for studies outside the planar photo modalities. Otherwise the item is ready
    /// only when the photo manifest has at least one photo and an export mode containing "planar".
    /// </summary>
    private async Task<MediaInfoItem?> BuildPlanarPhotoItemAsync(StudyRecord study, CancellationToken cancellationToken)
    {
        if (!IsPlanarPhotoCandidate(study))
        {
            return null;
        }

        var studyUid = study.StudyInstanceUid;
        var manifest = await _photoExportService.TryGetManifestAsync(studyUid, cancellationToken).ConfigureAwait(false);
        // A missing manifest, a zero PhotoCount or an export mode without "planar" all leave ready
        // false.
        var ready = manifest is { PhotoCount: > 0 }
            && (manifest.ExportMode?.Contains("planar", StringComparison.OrdinalIgnoreCase) ?? false);

        IReadOnlyList<PhotoManifestEntry> photos = Array.Empty<PhotoManifestEntry>();
        if (ready)
        {
            // A ready manifest with a null Photos list gives no URLs, so PhotoCount can be 0 even
            // though Ready is true.
            photos = manifest!.Photos ?? Array.Empty<PhotoManifestEntry>();
        }

        // Blank URLs are dropped and duplicates removed ignoring case. Three manifest entries that
        // map to two distinct URLs give PhotoCount 2.
        var photoUrls = photos
            .Select(p => NotificationBuilder.GetPhotoUrl(studyUid, p))
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The first distinct photo URL is both thumbnail and preview; with no URLs both stay null.
        var thumb = photoUrls.Count > 0 ? photoUrls[0] : null;

        // The status message has three cases: exported (with the URL count), waiting for
        // conversion when planar export is enabled, or export disabled.
        return new MediaInfoItem
        {
            Category = "photo",
            CategoryLabel = "CR照片",
            StudyInstanceUid = studyUid,
            PatientId = study.PatientId,
            PatientName = study.PatientName,
            DisplayPatientName = NotificationBuilder.FormatPatientName(study.PatientName),
            StudyDate = study.StudyDate,
            DisplayStudyDate = NotificationBuilder.FormatStudyDate(study.StudyDate),
            Modality = study.Modality,
            DisplayModality = NotificationBuilder.FormatModality(study.Modality),
            InstanceCount = study.InstanceCount,
            Ready = ready,
            SourceType = "planar_jpeg",
            StatusMessage = ready ? $"已导出 {photoUrls.Count} 张 JPEG，可直接用 photoUrls 下载" : _photoExportService.IsPlanarPhotoExportEnabled
                ? "平面片已入库，照片转换中"
                : "平面片照片导出已关闭",
            CreatedAtUtc = study.CreatedAtUtc,
            UpdatedAtUtc = study.UpdatedAtUtc,
            VolumeReady = false,
            FileManifestUrl = $"/api/studies/{studyUid}/file-manifest",
            PanoramicReady = false,
            PanoramicSource = "",
            ExportMode = "planar_jpeg",
            PhotoManifestUrl = $"/api/studies/{studyUid}/photo-manifest",
            PhotoExportReady = ready,
            PhotoCount = photoUrls.Count,
            PhotoUrls = photoUrls,
            ThumbnailUrl = thumb,
            PreviewUrl = thumb
        };
    }

    /// <summary>
    /// Returns null for non-CT studies. Readiness means archived volume metadata exists; panoramic
    /// fields come from the photo export service's status for the same study.
    /// </summary>
    private async Task<MediaInfoItem?> BuildCtItemAsync(StudyRecord study, CancellationToken cancellationToken)
    {
        if (!IsCtCandidate(study))
        {
            return null;
        }

        var metadata = await _archiveService.TryGetArchivedVolumeMetadataAsync(study, null, cancellationToken).ConfigureAwait(false);
        // This downsample factor is written into both volume URLs and VolumeDownsampleFactor, so
        // changing it changes all three together.
        const int recommendedDownsample = 2;
        // Metadata is the only readiness test here; the metadata! dereferences in the status text
        // appear only in volume-ready branches.
        var volumeReady = metadata is not null;
        var studyUid = study.StudyInstanceUid;

        var panoramicStatus = _photoExportService.GetPanoramicExportStatus(study);
        var panoramicReady = panoramicStatus.Ready;

        // A study that is not ready gets a conversion message at 3 or more instances and an
        // insufficient-slices message below that. A 2-slice study reports it cannot build a
        // volume.
        return new MediaInfoItem
        {
            Category = "ct",
            CategoryLabel = "CT",
            StudyInstanceUid = studyUid,
            PatientId = study.PatientId,
            PatientName = study.PatientName,
            DisplayPatientName = NotificationBuilder.FormatPatientName(study.PatientName),
            StudyDate = study.StudyDate,
            DisplayStudyDate = NotificationBuilder.FormatStudyDate(study.StudyDate),
            Modality = study.Modality,
            DisplayModality = NotificationBuilder.FormatModality(study.Modality),
            InstanceCount = study.InstanceCount,
            Ready = volumeReady,
            SourceType = _archiveService.UsesVolumeBinaryArchive ? "volume_binary" : "lossless_copy",
            StatusMessage = volumeReady
                ? _photoExportService.IsPanoramicExportEnabled
                    ? panoramicReady
                        ? $"体数据已就绪（{metadata!.DimX}x{metadata.DimY}x{metadata.DimZ}），全景片已生成"
                        : $"体数据已就绪（{metadata!.DimX}x{metadata.DimY}x{metadata.DimZ}），全景片待生成"
                    : $"体数据已就绪（{metadata!.DimX}x{metadata.DimY}x{metadata.DimZ}），全景导出已暂停"
                : study.InstanceCount >= 3
                    ? "切片已入库，体数据转换中"
                    : "切片数量不足，无法生成体数据",
            CreatedAtUtc = study.CreatedAtUtc,
            UpdatedAtUtc = study.UpdatedAtUtc,
            VolumeReady = volumeReady,
            VolumeBinUrl = $"/api/studies/{studyUid}/volume.bin?downsample={recommendedDownsample}",
            VolumeJsonUrl = $"/api/studies/{studyUid}/volume.json?downsample={recommendedDownsample}",
            FileManifestUrl = $"/api/studies/{studyUid}/file-manifest",
            VolumeDimX = metadata?.DimX,
            VolumeDimY = metadata?.DimY,
            VolumeDimZ = metadata?.DimZ,
            VolumeBinSizeBytes = metadata?.BinSizeBytes,
            VolumeDownsampleFactor = recommendedDownsample,
            PanoramicReady = panoramicReady,
            PanoramicSource = panoramicReady ? "ct_derived" : "",
            ExportMode = panoramicReady ? "curved_mpr" : null,
            PanoramicCprUrl = panoramicStatus.CprDownloadUrl,
            PanoramicRawNpyUrl = panoramicStatus.RawNpyDownloadUrl,
            PhotoManifestUrl = panoramicReady ? $"/api/studies/{studyUid}/photo-manifest" : null,
            ThumbnailUrl = panoramicStatus.ThumbnailUrl,
            PreviewUrl = panoramicStatus.ThumbnailUrl,
        };
    }

    /// <summary>
    /// Native panoramic studies are checked first. Only if the study is not native does the async
    /// CBCT check run, and a study that is neither returns null.
    /// </summary>
    private async Task<MediaInfoItem?> BuildPanoramicItemAsync(StudyRecord study, CancellationToken cancellationToken)
    {
        var isNativePanoramic = IsNativePanoramic(study);
        var isCbctDerived = !isNativePanoramic && await IsCbctDerivedPanoramicAsync(study, cancellationToken).ConfigureAwait(false);
        if (!isNativePanoramic && !isCbctDerived)
        {
            return null;
        }

        var studyUid = study.StudyInstanceUid;

        if (isNativePanoramic)
        {
            // The representative instance is the one with the lowest InstanceNumber. It supplies a
            // single render URL to fall back on when no planar photos are exported.
            var instances = await _database.GetInstancesByStudyAsync(studyUid, cancellationToken).ConfigureAwait(false);
            var representative = instances.OrderBy(i => i.InstanceNumber).FirstOrDefault();
            // Render is ready only when the representative has a non-empty file path and that file
            // exists on disk at query time.
            var renderReady = representative is { FilePath.Length: > 0 } rep && File.Exists(rep.FilePath);
            var singleRenderUrl = representative is not null ? $"/api/instances/{representative.SopInstanceUid}/render" : null;

            var photoManifest = await _photoExportService.TryGetManifestAsync(studyUid, cancellationToken).ConfigureAwait(false);
            // Uses the same readiness test as planar photos: a positive PhotoCount and a "planar"
            // export mode.
            var photosReady = photoManifest is { PhotoCount: > 0 }
                && (photoManifest.ExportMode?.Contains("planar", StringComparison.OrdinalIgnoreCase) ?? false);

            var planarUrls = photosReady
                ? (photoManifest!.Photos ?? Array.Empty<PhotoManifestEntry>())
                    .Select(p => NotificationBuilder.GetPhotoUrl(studyUid, p))
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : [];

            // Listing an item schedules a planar export when none is ready, the source file exists
            // and export is enabled. Repeated queries can schedule it again for the same study.
            if (!photosReady && renderReady && _photoExportService.IsPlanarPhotoExportEnabled)
            {
                _photoExportService.SchedulePlanarPhotoExport(studyUid);
            }

            IReadOnlyList<string>? photoUrls;
            string? thumbUrl;
            // URLs fall back in order: exported planar photos, then the single DICOM render URL,
            // then none.
            if (planarUrls.Count > 0)
            {
                photoUrls = planarUrls;
                thumbUrl = planarUrls[0];
            }
            else if (!string.IsNullOrWhiteSpace(singleRenderUrl))
            {
                photoUrls = [singleRenderUrl];
                thumbUrl = singleRenderUrl;
            }
            else
            {
                photoUrls = null;
                thumbUrl = null;
            }

            // Messages are checked in order: source missing when neither render nor photos are
            // ready, then photos ready, then export in progress, then export disabled.
            string message;
            if (!renderReady && !photosReady)
            {
                message = "DICOM 源文件缺失";
            }
            else if (photosReady)
            {
                message = $"设备原生全景照片可下载（{planarUrls.Count} 张），见 photoUrls";
            }
            else if (_photoExportService.IsPlanarPhotoExportEnabled)
            {
                message = "照片 JPEG 导出中；可先用 photoUrls/previewUrl（DICOM render）下载预览";
            }
            else
            {
                message = "平面片照片导出已关闭；可用 previewUrl（DICOM render）预览";
            }

            // Ready and PanoramicReady are true if either the render file or exported photos
            // exist. PhotoCount is the planar URL count when photos are ready; otherwise it is 1
            // for the render fallback or 0.
            return new MediaInfoItem
            {
                Category = "panoramic",
                CategoryLabel = "全景片",
                StudyInstanceUid = studyUid,
                PatientId = study.PatientId,
                PatientName = study.PatientName,
                DisplayPatientName = NotificationBuilder.FormatPatientName(study.PatientName),
                StudyDate = study.StudyDate,
                DisplayStudyDate = NotificationBuilder.FormatStudyDate(study.StudyDate),
                Modality = study.Modality,
                DisplayModality = NotificationBuilder.FormatModality(study.Modality),
                InstanceCount = study.InstanceCount,
                Ready = renderReady || photosReady,
                SourceType = "native_dicom",
                StatusMessage = message,
                CreatedAtUtc = study.CreatedAtUtc,
                UpdatedAtUtc = study.UpdatedAtUtc,
                PanoramicReady = renderReady || photosReady,
                PanoramicSource = "native_dicom",
                ExportMode = photosReady ? "planar_jpeg" : null,
                PhotoExportReady = photosReady,
                PhotoCount = photosReady
                    ? planarUrls.Count
                    : photoUrls?.Count ?? 0,
                PhotoUrls = photoUrls,
                PhotoManifestUrl = photosReady ? $"/api/studies/{studyUid}/photo-manifest" : null,
                ThumbnailUrl = thumbUrl,
                PreviewUrl = thumbUrl,
                FileManifestUrl = $"/api/studies/{studyUid}/file-manifest",
            };
        }

        // Only CT studies that passed the derived check reach here; readiness comes solely from
        // the panoramic export status.
        var status = _photoExportService.GetPanoramicExportStatus(study);
        var ready = status.Ready;

        return new MediaInfoItem
        {
            Category = "panoramic",
            CategoryLabel = "全景片",
            StudyInstanceUid = studyUid,
            PatientId = study.PatientId,
            PatientName = study.PatientName,
            DisplayPatientName = NotificationBuilder.FormatPatientName(study.PatientName),
            StudyDate = study.StudyDate,
            DisplayStudyDate = NotificationBuilder.FormatStudyDate(study.StudyDate),
            Modality = study.Modality,
            DisplayModality = NotificationBuilder.FormatModality(study.Modality),
            InstanceCount = study.InstanceCount,
            Ready = ready,
            SourceType = "cbct_derived",
            StatusMessage = ready
                ? "CBCT 派生全景片已导出"
                : study.InstanceCount >= 3
                    ? "CBCT 已入库，全景片生成中"
                    : "切片数量不足，无法生成全景片",
            CreatedAtUtc = study.CreatedAtUtc,
            UpdatedAtUtc = study.UpdatedAtUtc,
            PanoramicReady = ready,
            PanoramicSource = "ct_derived",
            ExportMode = "curved_mpr",
            PanoramicCprUrl = status.CprDownloadUrl,
            PanoramicMipUrl = null,
            PanoramicRawNpyUrl = status.RawNpyDownloadUrl,
            ThumbnailUrl = status.ThumbnailUrl,
            PreviewUrl = status.ThumbnailUrl,
            PhotoManifestUrl = $"/api/studies/{studyUid}/photo-manifest"
        };
    }

    /// <summary>
    /// Decides whether a CT study counts as a derived panoramic. A ready manifest marked curved_mpr
    /// or ct_derived qualifies even when panoramic export is disabled.
    /// </summary>
    private async Task<bool> IsCbctDerivedPanoramicAsync(StudyRecord study, CancellationToken cancellationToken)
    {
        if (!IsCtCandidate(study))
        {
            return false;
        }

        var manifest = await _photoExportService.TryGetManifestAsync(study.StudyInstanceUid, cancellationToken).ConfigureAwait(false);
        // A manifest with PanoramicReady but a different export mode and source falls through to
        // the export-enabled checks below.
        if (manifest is { PanoramicReady: true })
        {
            if (manifest.ExportMode?.Contains("curved_mpr", StringComparison.OrdinalIgnoreCase) is true
                || string.Equals(manifest.PanoramicSource, "ct_derived", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // With panoramic export disabled, only the manifest check above can qualify a study.
        if (!_photoExportService.IsPanoramicExportEnabled)
        {
            return false;
        }

        // With export enabled, a CT study qualifies once its status is ready or it has at least 3
        // instances. A 2-instance study with no ready status is excluded; with 3 instances it is
        // listed while generation is pending.
        return _photoExportService.GetPanoramicExportStatus(study).Ready || study.InstanceCount >= 3;
    }

    internal static bool IsCtCandidate(StudyRecord study)
        => string.Equals(study.Modality, "CT", StringComparison.OrdinalIgnoreCase);

    internal static bool IsNativePanoramic(StudyRecord study)
        => NativePanoramicModalities.Any(modality => string.Equals(study.Modality, modality, StringComparison.OrdinalIgnoreCase));

    private static bool IsPlanarPhotoCandidate(StudyRecord study)
        => PlanarPhotoCandidateModalities.Any(modality => string.Equals(study.Modality, modality, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sorts newest first by StudyDate using ordinal string comparison, which gives date order only
    /// for same-width strings such as yyyyMMdd. Ties are broken by UpdatedAtUtc descending.
    /// </summary>
    private static List<MediaInfoItem> SortItems(IEnumerable<MediaInfoItem> items)
        => items
            .OrderByDescending(item => item.StudyDate, StringComparer.Ordinal)
            .ThenByDescending(item => item.UpdatedAtUtc)
            .ToList();

    /// <summary>
    /// Takes a 1-based page. For page 3 with size 20 the offset is 40; a list of 35 items then
    /// returns an empty page rather than throwing.
    /// </summary>
    private static IReadOnlyList<MediaInfoItem> Paginate(IReadOnlyList<MediaInfoItem> items, int page, int pageSize)
    {
        var offset = (page - 1) * pageSize;
        if (offset >= items.Count)
        {
            return [];
        }

        return items.Skip(offset).Take(pageSize).ToList();
    }
}
