/*
 * Keeps DICOM ingest state in one SQLite file: which source files have been processed, the
 * study/series/instance tree read from them, and a list of monitored CT directories. Each public
 * method that runs SQL opens its own short-lived connection through OpenConnection and holds the
 * one-slot semaphore while it works, so database work on one instance never overlaps. Ingest
 * writes the study, then the series, then the instance, then the processed-file mark inside one
 * transaction, and recounts the cached instance totals from the instances table before commit.
 * Readers turn rows back into records through ReadStudy, ReadInstance and ReadCtMonitorDirectory,
 * whose column ordinals must match every SELECT list that feeds them.
 */
using System.Globalization;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data.Models;
using Microsoft.Data.Sqlite;

namespace EZ_DicomWatch.Data;

/// <summary>
/// Holds no open connection between calls. Its only state is the connection string and the
/// semaphore, so disposing it just releases the semaphore.
/// </summary>
public sealed class SqliteDatabase : IDisposable
{
    /// <summary>
    /// Built once in the constructor and reused by every OpenConnection call, so all operations
    /// point at the same database file.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Acts as an async mutex with one slot. It is not reentrant, so a method that holds it must
    /// never await another public method that also takes it, or the call deadlocks on itself.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Constructing the object creates the directory and the schema right away, on the calling
    /// thread, before any method can be used.
    /// </summary>
    public SqliteDatabase(SettingsService settingsService)
    {
        var dbPath = settingsService.ResolveDatabasePath();
        // The parent folder must exist before SQLite can create the file in ReadWriteCreate mode.
        // CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        // ReadWriteCreate makes the first open create an empty database file when none exists, and
        // Initialize then fills in the tables.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();

        // Runs without the semaphore, because no other method can reach this instance before the
        // constructor returns.
        Initialize();
    }

    /// <summary>
    /// Runs one multi-statement script that uses IF NOT EXISTS everywhere, so running it against an
    /// existing database is a no-op. Tables that already exist keep their old shape, because
    /// nothing here alters columns.
    /// </summary>
    private void Initialize()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS processed_files (
                file_path TEXT PRIMARY KEY,
                file_size INTEGER NOT NULL,
                last_modified TEXT NOT NULL,
                processed_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS studies (
                study_instance_uid TEXT PRIMARY KEY,
                patient_id TEXT NOT NULL DEFAULT '',
                patient_name TEXT NOT NULL DEFAULT '',
                study_date TEXT NOT NULL DEFAULT '',
                modality TEXT NOT NULL DEFAULT '',
                instance_count INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS series (
                series_instance_uid TEXT PRIMARY KEY,
                study_instance_uid TEXT NOT NULL,
                modality TEXT NOT NULL DEFAULT '',
                instance_count INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (study_instance_uid) REFERENCES studies(study_instance_uid)
            );

            CREATE TABLE IF NOT EXISTS instances (
                sop_instance_uid TEXT PRIMARY KEY,
                series_instance_uid TEXT NOT NULL,
                study_instance_uid TEXT NOT NULL,
                file_path TEXT NOT NULL,
                image_position_patient TEXT,
                image_orientation_patient TEXT,
                pixel_spacing TEXT,
                rows INTEGER NOT NULL DEFAULT 0,
                columns INTEGER NOT NULL DEFAULT 0,
                bits_allocated INTEGER NOT NULL DEFAULT 16,
                instance_number INTEGER NOT NULL DEFAULT 0,
                slice_location REAL,
                FOREIGN KEY (series_instance_uid) REFERENCES series(series_instance_uid),
                FOREIGN KEY (study_instance_uid) REFERENCES studies(study_instance_uid)
            );

            CREATE INDEX IF NOT EXISTS idx_studies_patient_id ON studies(patient_id);
            CREATE INDEX IF NOT EXISTS idx_studies_patient_name ON studies(patient_name);
            CREATE INDEX IF NOT EXISTS idx_studies_study_date ON studies(study_date);
            CREATE INDEX IF NOT EXISTS idx_instances_study ON instances(study_instance_uid);
            CREATE INDEX IF NOT EXISTS idx_instances_series ON instances(series_instance_uid);

            CREATE TABLE IF NOT EXISTS ct_monitor_dir (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                software_name TEXT NOT NULL,
                software_type TEXT NOT NULL DEFAULT 'cbct',
                monitor_path TEXT NOT NULL UNIQUE,
                detect_method TEXT NOT NULL DEFAULT 'registry',
                enable INTEGER NOT NULL DEFAULT 1,
                status TEXT NOT NULL DEFAULT 'unknown',
                source_file TEXT,
                last_dcm_count INTEGER NOT NULL DEFAULT 0,
                create_time TEXT NOT NULL,
                last_check_time TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_ct_monitor_enable ON ct_monitor_dir(enable);
            """;
        // ExecuteNonQuery runs every statement in the script in order. A failure stops at that
        // statement and the exception leaves the constructor.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Decides whether a file can be skipped. It returns true only when a row exists for the exact
    /// path, the size matches and the recorded modification time is within two seconds of the given
    /// one.
    /// </summary>
    public async Task<bool> IsFileProcessedAsync(string filePath, long fileSize, DateTime lastModifiedUtc, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // file_path is the primary key with SQLite's default binary collation, so the lookup
            // is case-sensitive even though GetProcessedFilePathSetAsync builds a case-insensitive
            // set.
            command.CommandText = "SELECT file_size, last_modified FROM processed_files WHERE file_path = $path";
            command.Parameters.AddWithValue("$path", filePath);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // A path with no row was never marked, so it counts as unprocessed.
            if (!await reader.ReadAsync(cancellationToken))
            {
                return false;
            }

            var recordedSize = reader.GetInt64(0);
            // The stored text was written with the "O" round-trip format, and RoundtripKind
            // parsing restores its DateTimeKind, so a value stored with a trailing Z comes back as
            // UTC.
            var recordedModified = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // The tolerance absorbs small timestamp differences. Example: a recorded time of
            // 10:00:00.0 against a current time of 10:00:01.5 gives 1.5 s, which passes, while
            // 10:00:02.0 gives exactly 2 s, which fails. An argument whose Kind is Unspecified is
            // treated as local time by ToUniversalTime.
            return recordedSize == fileSize && Math.Abs((recordedModified.ToUniversalTime() - lastModifiedUtc.ToUniversalTime()).TotalSeconds) < 2;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Wraps the one file in a one-element array so single and batch marking share the same upsert.
    /// </summary>
    public async Task MarkFileProcessedAsync(string filePath, long fileSize, DateTime lastModifiedUtc, CancellationToken cancellationToken = default)
    {
        await MarkFilesProcessedBatchAsync(new[] { (filePath, fileSize, lastModifiedUtc) }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes or refreshes one processed_files row per tuple inside one transaction. Either the
    /// whole batch is recorded or, when a row fails before commit, disposing the transaction rolls
    /// all of it back.
    /// </summary>
    public async Task MarkFilesProcessedBatchAsync(IReadOnlyList<(string FilePath, long FileSize, DateTime LastModifiedUtc)> files, CancellationToken cancellationToken = default)
    {
        // An empty list returns before taking the semaphore or opening a connection.
        if (files.Count == 0)
        {
            return;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            // Commands on a connection that has an open transaction must have that transaction
            // assigned, which is why command.Transaction is set before any execution.
            await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = """
                INSERT INTO processed_files (file_path, file_size, last_modified, processed_at)
                VALUES ($path, $size, $modified, $processed)
                ON CONFLICT(file_path) DO UPDATE SET
                    file_size = excluded.file_size,
                    last_modified = excluded.last_modified,
                    processed_at = excluded.processed_at
                """;
            // The parameters are created once and only their values change per row, so the same
            // command text runs for every file without rebuilding the parameter collection.
            var pathParam = command.Parameters.Add("$path", SqliteType.Text);
            var sizeParam = command.Parameters.Add("$size", SqliteType.Integer);
            var modifiedParam = command.Parameters.Add("$modified", SqliteType.Text);
            var processedParam = command.Parameters.Add("$processed", SqliteType.Text);
            // Taken once per batch, so every row written by this call shares the same processed_at
            // value.
            var processedAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            // When a path appears twice in the list, the second upsert overwrites the first, so
            // the last tuple for that path wins.
            foreach (var (filePath, fileSize, lastModifiedUtc) in files)
            {
                pathParam.Value = filePath;
                sizeParam.Value = fileSize;
                modifiedParam.Value = lastModifiedUtc.ToString("O", CultureInfo.InvariantCulture);
                processedParam.Value = processedAt;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Cancellation or an exception before this point leaves the transaction uncommitted,
            // and the await using disposal rolls it back.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Loads every recorded path into memory at once, so the caller can test many files without
    /// running one query per file.
    /// </summary>
    public async Task<HashSet<string>> GetProcessedFilePathSetAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT file_path FROM processed_files";
            // The comparer is case-insensitive while the table's key is case-sensitive, so two
            // stored paths that differ only in letter case collapse into one set entry.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                set.Add(reader.GetString(0));
            }

            return set;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Stand-alone study upsert with its own connection and no transaction. On conflict it
    /// overwrites every descriptive column and instance_count, but never created_at, so the first
    /// insert's creation time is kept.
    /// </summary>
    public async Task UpsertStudyAsync(StudyRecord study, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO studies (study_instance_uid, patient_id, patient_name, study_date, modality, instance_count, created_at, updated_at)
                VALUES ($uid, $pid, $pname, $date, $modality, $count, $created, $updated)
                ON CONFLICT(study_instance_uid) DO UPDATE SET
                    patient_id = excluded.patient_id,
                    patient_name = excluded.patient_name,
                    study_date = excluded.study_date,
                    modality = excluded.modality,
                    instance_count = excluded.instance_count,
                    updated_at = excluded.updated_at
                """;
            BindStudyParameters(command, study);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Stand-alone series upsert. On conflict only modality and instance_count change, so an
    /// existing series keeps the study_instance_uid it was first stored with.
    /// </summary>
    public async Task UpsertSeriesAsync(SeriesRecord series, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO series (series_instance_uid, study_instance_uid, modality, instance_count)
                VALUES ($uid, $study, $modality, $count)
                ON CONFLICT(series_instance_uid) DO UPDATE SET
                    modality = excluded.modality,
                    instance_count = excluded.instance_count
                """;
            command.Parameters.AddWithValue("$uid", series.SeriesInstanceUid);
            command.Parameters.AddWithValue("$study", series.StudyInstanceUid);
            command.Parameters.AddWithValue("$modality", series.Modality);
            command.Parameters.AddWithValue("$count", series.InstanceCount);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Stand-alone instance upsert keyed by sop_instance_uid. On conflict it refreshes the file
    /// path and image geometry, but not the series or study UIDs, so a re-ingested SOP stays under
    /// its first parent.
    /// </summary>
    public async Task UpsertInstanceAsync(InstanceRecord instance, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO instances (
                    sop_instance_uid, series_instance_uid, study_instance_uid, file_path,
                    image_position_patient, image_orientation_patient, pixel_spacing,
                    rows, columns, bits_allocated, instance_number, slice_location)
                VALUES (
                    $sop, $series, $study, $path,
                    $ipp, $iop, $spacing,
                    $rows, $columns, $bits, $number, $slice)
                ON CONFLICT(sop_instance_uid) DO UPDATE SET
                    file_path = excluded.file_path,
                    image_position_patient = excluded.image_position_patient,
                    image_orientation_patient = excluded.image_orientation_patient,
                    pixel_spacing = excluded.pixel_spacing,
                    rows = excluded.rows,
                    columns = excluded.columns,
                    bits_allocated = excluded.bits_allocated,
                    instance_number = excluded.instance_number,
                    slice_location = excluded.slice_location
                """;
            BindInstanceParameters(command, instance);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Batch-upserts DICOM instances into studies/series/instances and marks their source files as processed,
    /// all within a single SQLite transaction and a single reused connection.  Returns the number of instances
    /// ingested.  For a single-item batch this is equivalent to calling <see cref="IngestDicomInstanceAsync"/>.
    /// </summary>
    public async Task<int> IngestDicomInstancesBatchAsync(IReadOnlyList<(StudyRecord Study, SeriesRecord Series, InstanceRecord Instance, string FilePath, long FileSize, DateTime LastModifiedUtc)> items, CancellationToken cancellationToken = default)
    {
        // An empty batch returns 0 before the semaphore or a connection is touched.
        if (items.Count == 0)
        {
            return 0;
        }

        // A single item goes to IngestDicomInstanceAsync before this method takes the semaphore.
        // Calling it after WaitAsync would block on the non-reentrant lock.
        if (items.Count == 1)
        {
            var single = items[0];
            await IngestDicomInstanceAsync(single.Study, single.Series, single.Instance, single.FilePath, single.FileSize, single.LastModifiedUtc, cancellationToken).ConfigureAwait(false);
            return 1;
        }

        // From here on, the whole batch runs under one lock hold, one connection and one
        // transaction.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            // The transaction is disposed by hand in the finally below, not with a using
            // declaration. Disposing it without a commit rolls back every row written for this
            // batch.
            var tx = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                // These sets collect each distinct study and series UID in the batch, so their
                // cached counts are recomputed once per parent instead of once per item.
                var touchedStudies = new HashSet<string>(StringComparer.Ordinal);
                var touchedSeries = new HashSet<string>(StringComparer.Ordinal);

                foreach (var (study, series, instance, filePath, fileSize, lastModifiedUtc) in items)
                {
                    // Parents are written before the instance so the referenced study and series
                    // rows exist first. The instance_count written here is whatever the record
                    // carries, and the recount below overwrites it inside the same transaction.
                    await UpsertStudyCoreAsync(connection, tx, study, cancellationToken).ConfigureAwait(false);
                    await UpsertSeriesCoreAsync(connection, tx, series, cancellationToken).ConfigureAwait(false);
                    await UpsertInstanceCoreAsync(connection, tx, instance, cancellationToken).ConfigureAwait(false);

                    await using (var mark = connection.CreateCommand())
                    {
                        mark.Transaction = tx;
                        mark.CommandText = """
                            INSERT INTO processed_files (file_path, file_size, last_modified, processed_at)
                            VALUES ($path, $size, $modified, $processed)
                            ON CONFLICT(file_path) DO UPDATE SET
                                file_size = excluded.file_size,
                                last_modified = excluded.last_modified,
                                processed_at = excluded.processed_at
                            """;
                        mark.Parameters.AddWithValue("$path", filePath);
                        mark.Parameters.AddWithValue("$size", fileSize);
                        mark.Parameters.AddWithValue("$modified", lastModifiedUtc.ToString("O", CultureInfo.InvariantCulture));
                        // Unlike MarkFilesProcessedBatchAsync, processed_at is taken fresh for
                        // each item, so rows in one batch can carry slightly different times.
                        mark.Parameters.AddWithValue("$processed", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                        await mark.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // Duplicates are ignored by the sets. Example: five items spread over two
                    // series of one study end with one study UID and two series UIDs.
                    touchedStudies.Add(study.StudyInstanceUid);
                    touchedSeries.Add(series.SeriesInstanceUid);
                }

                // Each count runs inside the open transaction, so it already includes the
                // instances inserted above. Example: a study holding 3 instances that gains 2 new
                // SOP UIDs gets 5, while re-ingesting an existing SOP UID leaves the count
                // unchanged.
                foreach (var studyUid in touchedStudies)
                {
                    var studyCount = await CountInstancesCoreAsync(connection, tx, "study_instance_uid", studyUid, cancellationToken).ConfigureAwait(false);
                    await using var cmd = connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE studies SET instance_count = $count, updated_at = $updated WHERE study_instance_uid = $uid";
                    cmd.Parameters.AddWithValue("$count", studyCount);
                    cmd.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("$uid", studyUid);
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // Series rows get only the recount. No updated_at column exists on series, so
                // nothing else changes.
                foreach (var seriesUid in touchedSeries)
                {
                    var seriesCount = await CountInstancesCoreAsync(connection, tx, "series_instance_uid", seriesUid, cancellationToken).ConfigureAwait(false);
                    await using var cmd = connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE series SET instance_count = $count WHERE series_instance_uid = $uid";
                    cmd.Parameters.AddWithValue("$count", seriesCount);
                    cmd.Parameters.AddWithValue("$uid", seriesUid);
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                // Reports the number of items written, not the number of distinct new instances. A
                // batch that repeats a SOP UID still counts every entry.
                return items.Count;
            }
            finally
            {
                // Runs on success and on failure. After a commit it only releases resources, and
                // without one it rolls back.
                await tx.DisposeAsync();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Writes one instance and its parents, refreshes both cached counts from the instances table,
    /// marks the file processed, and commits everything together, then returns the fresh study and
    /// series counts.
    /// </summary>
    public async Task<(int StudyInstanceCount, int SeriesInstanceCount)> IngestDicomInstanceAsync(StudyRecord study, SeriesRecord series, InstanceRecord instance, string filePath, long fileSize, DateTime lastModifiedUtc, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            // Disposing this transaction in the finally without a commit rolls back every
            // statement below, so a failure leaves neither a partial instance nor a processed
            // mark.
            var tx = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                // Same order as the batch path: study, then series, then instance, so parent rows
                // exist before the child that references them.
                await UpsertStudyCoreAsync(connection, tx, study, cancellationToken).ConfigureAwait(false);
                await UpsertSeriesCoreAsync(connection, tx, series, cancellationToken).ConfigureAwait(false);
                await UpsertInstanceCoreAsync(connection, tx, instance, cancellationToken).ConfigureAwait(false);

                // Counts are read on the same connection and transaction, so they see the instance
                // just upserted even though nothing is committed yet.
                var studyCount = await CountInstancesCoreAsync(connection, tx, "study_instance_uid", study.StudyInstanceUid, cancellationToken).ConfigureAwait(false);
                var seriesCount = await CountInstancesCoreAsync(connection, tx, "series_instance_uid", series.SeriesInstanceUid, cancellationToken).ConfigureAwait(false);
                // This overwrites InstanceCount on the caller's own record objects, so after the
                // call they hold the recounted values.
                study.InstanceCount = studyCount;
                series.InstanceCount = seriesCount;
                // The second upserts store the new counts. They also rewrite updated_at from the
                // record's UpdatedAtUtc and every other descriptive column with the same values as
                // before.
                await UpsertStudyCoreAsync(connection, tx, study, cancellationToken).ConfigureAwait(false);
                await UpsertSeriesCoreAsync(connection, tx, series, cancellationToken).ConfigureAwait(false);

                // Mark file as processed in the same transaction
                await using (var mark = connection.CreateCommand())
                {
                    mark.Transaction = tx;
                    mark.CommandText = """
                        INSERT INTO processed_files (file_path, file_size, last_modified, processed_at)
                        VALUES ($path, $size, $modified, $processed)
                        ON CONFLICT(file_path) DO UPDATE SET
                            file_size = excluded.file_size,
                            last_modified = excluded.last_modified,
                            processed_at = excluded.processed_at
                        """;
                    mark.Parameters.AddWithValue("$path", filePath);
                    mark.Parameters.AddWithValue("$size", fileSize);
                    mark.Parameters.AddWithValue("$modified", lastModifiedUtc.ToString("O", CultureInfo.InvariantCulture));
                    mark.Parameters.AddWithValue("$processed", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    await mark.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // Cancellation at this point still leaves the transaction uncommitted, and the
                // finally rolls it back.
                await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                return (studyCount, seriesCount);
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Transaction-bound version of UpsertStudyAsync with the same SQL and binding. It takes no
    /// lock itself, so callers must already hold the semaphore and own the connection.
    /// </summary>
    private static async Task UpsertStudyCoreAsync(SqliteConnection connection, SqliteTransaction transaction, StudyRecord study, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO studies (study_instance_uid, patient_id, patient_name, study_date, modality, instance_count, created_at, updated_at)
            VALUES ($uid, $pid, $pname, $date, $modality, $count, $created, $updated)
            ON CONFLICT(study_instance_uid) DO UPDATE SET
                patient_id = excluded.patient_id,
                patient_name = excluded.patient_name,
                study_date = excluded.study_date,
                modality = excluded.modality,
                instance_count = excluded.instance_count,
                updated_at = excluded.updated_at
            """;
        BindStudyParameters(command, study);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Transaction-bound series upsert used only inside the ingest paths, which already hold the
    /// semaphore.
    /// </summary>
    private static async Task UpsertSeriesCoreAsync(SqliteConnection connection, SqliteTransaction transaction, SeriesRecord series, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO series (series_instance_uid, study_instance_uid, modality, instance_count)
            VALUES ($uid, $study, $modality, $count)
            ON CONFLICT(series_instance_uid) DO UPDATE SET
                modality = excluded.modality,
                instance_count = excluded.instance_count
            """;
        command.Parameters.AddWithValue("$uid", series.SeriesInstanceUid);
        command.Parameters.AddWithValue("$study", series.StudyInstanceUid);
        command.Parameters.AddWithValue("$modality", series.Modality);
        command.Parameters.AddWithValue("$count", series.InstanceCount);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Transaction-bound instance upsert sharing BindInstanceParameters with UpsertInstanceAsync,
    /// so both paths bind exactly the same parameter names.
    /// </summary>
    private static async Task UpsertInstanceCoreAsync(SqliteConnection connection, SqliteTransaction transaction, InstanceRecord instance, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO instances (
                sop_instance_uid, series_instance_uid, study_instance_uid, file_path,
                image_position_patient, image_orientation_patient, pixel_spacing,
                rows, columns, bits_allocated, instance_number, slice_location)
            VALUES (
                $sop, $series, $study, $path,
                $ipp, $iop, $spacing,
                $rows, $columns, $bits, $number, $slice)
            ON CONFLICT(sop_instance_uid) DO UPDATE SET
                file_path = excluded.file_path,
                image_position_patient = excluded.image_position_patient,
                image_orientation_patient = excluded.image_orientation_patient,
                pixel_spacing = excluded.pixel_spacing,
                rows = excluded.rows,
                columns = excluded.columns,
                bits_allocated = excluded.bits_allocated,
                instance_number = excluded.instance_number,
                slice_location = excluded.slice_location
            """;
        BindInstanceParameters(command, instance);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts instances that match one UID in the given column, inside the caller's transaction, so
    /// uncommitted inserts are included.
    /// </summary>
    private static async Task<int> CountInstancesCoreAsync(SqliteConnection connection, SqliteTransaction transaction, string column, string uid, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The column name is placed into the SQL text instead of being bound, so it must name a
        // column of instances. Both callers pass one of two literal column names.
        command.CommandText = $"SELECT COUNT(*) FROM instances WHERE {column} = $uid";
        command.Parameters.AddWithValue("$uid", uid);
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) always returns one row, even with no matches, so the result is never null and
        // converts to 0 when nothing matches.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Computes the count live from instances instead of reading the cached studies.instance_count,
    /// so it reflects every committed instance row for the UID.
    /// </summary>
    public async Task<int> GetStudyInstanceCountAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM instances WHERE study_instance_uid = $uid";
            command.Parameters.AddWithValue("$uid", studyInstanceUid);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt32(result);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Live count for one series, computed the same way as GetStudyInstanceCountAsync.
    /// </summary>
    public async Task<int> GetSeriesInstanceCountAsync(string seriesInstanceUid, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM instances WHERE series_instance_uid = $uid";
            command.Parameters.AddWithValue("$uid", seriesInstanceUid);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt32(result);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Builds one WHERE clause from the filter, runs a COUNT for the total and then a paged SELECT
    /// with the same clause. Both queries run under one lock hold, so no write from this instance
    /// can fall between them.
    /// </summary>
    public async Task<PagedResult<StudyRecord>> QueryStudiesAsync(StudyQueryFilter filter, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            var whereClauses = new List<string>();
            await using var countCommand = connection.CreateCommand();

            // The value is wrapped in % for a substring match. Any % or _ inside the user's text
            // also acts as a LIKE wildcard, and SQLite's LIKE ignores letter case for ASCII
            // letters.
            if (!string.IsNullOrWhiteSpace(filter.PatientName))
            {
                whereClauses.Add("patient_name LIKE $patientName");
                countCommand.Parameters.AddWithValue("$patientName", $"%{filter.PatientName}%");
            }

            if (!string.IsNullOrWhiteSpace(filter.PatientId))
            {
                whereClauses.Add("patient_id LIKE $patientId");
                countCommand.Parameters.AddWithValue("$patientId", $"%{filter.PatientId}%");
            }

            // Multi-select modality builds an IN clause with indexed parameter names;
            // otherwise the single Modality field is matched case-insensitively.
            if (filter.Modalities is { Count: > 0 })
            {
                // Each selected modality gets its own numbered parameter. Example: ["ct", "cbct"]
                // yields UPPER(modality) IN (UPPER($modality0), UPPER($modality1)) with values
                // "CT" and "CBCT".
                var modalityParams = new List<string>();
                for (var i = 0; i < filter.Modalities.Count; i++)
                {
                    var paramName = $"$modality{i}";
                    modalityParams.Add($"UPPER({paramName})");
                    countCommand.Parameters.AddWithValue(paramName, filter.Modalities[i].ToUpperInvariant());
                }

                whereClauses.Add($"UPPER(modality) IN ({string.Join(", ", modalityParams)})");
            }
            else if (!string.IsNullOrWhiteSpace(filter.Modality))
            {
                // Used only when Modalities is null or empty. Both sides are upper-cased, so "ct"
                // matches a stored "CT".
                whereClauses.Add("UPPER(modality) = $modality");
                countCommand.Parameters.AddWithValue("$modality", filter.Modality.ToUpperInvariant());
            }

            // study_date is compared as text, so range filters follow date order only when stored
            // values and filter values share one fixed-width format.
            if (!string.IsNullOrWhiteSpace(filter.StudyDateFrom))
            {
                whereClauses.Add("study_date >= $dateFrom");
                countCommand.Parameters.AddWithValue("$dateFrom", filter.StudyDateFrom);
            }

            if (!string.IsNullOrWhiteSpace(filter.StudyDateTo))
            {
                whereClauses.Add("study_date <= $dateTo");
                countCommand.Parameters.AddWithValue("$dateTo", filter.StudyDateTo);
            }

            // With no filters the clause is empty, and both queries then cover every study.
            var whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : string.Empty;

            countCommand.CommandText = $"SELECT COUNT(*) FROM studies {whereClause}";
            // The total counts every match regardless of paging, so callers can work out how many
            // pages there are.
            var total = Convert.ToInt32(await countCommand.ExecuteScalarAsync(cancellationToken));

            // Page and page size are clamped to at least 1, so zero or negative input still
            // returns the first page or a page of one row.
            var page = Math.Max(1, filter.Page);
            var pageSize = Math.Max(1, filter.PageSize); // 客户端每页上限由 /api/studies 限定，内部调用按所需条数查询
            // Example: page 3 with pageSize 20 skips 40 rows and returns rows 41 to 60 of the
            // ordered result.
            var offset = (page - 1) * pageSize;

            await using var queryCommand = connection.CreateCommand();

            // Reuse same parameters
            foreach (SqliteParameter param in countCommand.Parameters)
            {
                // Fresh parameters are built from each name and value, so the query command gets
                // its own copies with the same bindings as the count.
                queryCommand.Parameters.Add(new SqliteParameter(param.ParameterName, param.Value));
            }

            // The WHERE text is identical to the count query's. Ordering by study_date and then
            // updated_at puts the newest studies first and keeps equal dates in a stable order
            // across pages.
            queryCommand.CommandText = $"""
                SELECT study_instance_uid, patient_id, patient_name, study_date, modality, instance_count, created_at, updated_at
                FROM studies
                {whereClause}
                ORDER BY study_date DESC, updated_at DESC
                LIMIT $limit OFFSET $offset
                """;
            queryCommand.Parameters.AddWithValue("$limit", pageSize);
            queryCommand.Parameters.AddWithValue("$offset", offset);

            var items = new List<StudyRecord>();
            // Every row is read through ReadStudy, which relies on this SELECT's column order.
            await using var reader = await queryCommand.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                items.Add(ReadStudy(reader));
            }

            return new PagedResult<StudyRecord>
            {
                Items = items,
                TotalCount = total,
                Page = page,
                PageSize = pageSize,
            };
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns null when no study has that UID, and otherwise maps the single matching row.
    /// </summary>
    public async Task<StudyRecord?> GetStudyAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT study_instance_uid, patient_id, patient_name, study_date, modality, instance_count, created_at, updated_at
                FROM studies WHERE study_instance_uid = $uid
                """;
            command.Parameters.AddWithValue("$uid", studyInstanceUid);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) ? ReadStudy(reader) : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns an empty list when the study has no series. Rows are sorted by series UID text, not
    /// by any acquisition order.
    /// </summary>
    public async Task<IReadOnlyList<SeriesRecord>> GetSeriesByStudyAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // instance_count here is the cached value written by the ingest paths, not a live
            // count.
            command.CommandText = """
                SELECT series_instance_uid, study_instance_uid, modality, instance_count
                FROM series WHERE study_instance_uid = $uid
                ORDER BY series_instance_uid
                """;
            command.Parameters.AddWithValue("$uid", studyInstanceUid);

            var items = new List<SeriesRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                items.Add(new SeriesRecord
                {
                    SeriesInstanceUid = reader.GetString(0),
                    StudyInstanceUid = reader.GetString(1),
                    Modality = reader.GetString(2),
                    InstanceCount = reader.GetInt32(3),
                });
            }

            return items;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Looks up one instance by its primary key and returns null when none exists.
    /// </summary>
    public async Task<InstanceRecord?> GetInstanceAsync(string sopInstanceUid, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT sop_instance_uid, series_instance_uid, study_instance_uid, file_path,
                       image_position_patient, image_orientation_patient, pixel_spacing,
                       rows, columns, bits_allocated, instance_number, slice_location
                FROM instances WHERE sop_instance_uid = $uid
                """;
            command.Parameters.AddWithValue("$uid", sopInstanceUid);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) ? ReadInstance(reader) : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// file_path is neither unique nor indexed in instances, so this scans the table and returns
    /// whichever matching row SQLite yields first.
    /// </summary>
    public async Task<InstanceRecord?> GetInstanceByFilePathAsync(string filePath, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // The column list matches ReadInstance's ordinals.
            command.CommandText = """
                SELECT sop_instance_uid, series_instance_uid, study_instance_uid, file_path,
                       image_position_patient, image_orientation_patient, pixel_spacing,
                       rows, columns, bits_allocated, instance_number, slice_location
                FROM instances WHERE file_path = $path
                """;
            command.Parameters.AddWithValue("$path", filePath);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) ? ReadInstance(reader) : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Loads every instance of a study in display order. The idx_instances_study index serves the
    /// WHERE clause.
    /// </summary>
    public async Task<IReadOnlyList<InstanceRecord>> GetInstancesByStudyAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // SQLite sorts NULL before any number, so instances with no slice_location come first
            // within the same instance_number. The SOP UID breaks any remaining ties.
            command.CommandText = """
                SELECT sop_instance_uid, series_instance_uid, study_instance_uid, file_path,
                       image_position_patient, image_orientation_patient, pixel_spacing,
                       rows, columns, bits_allocated, instance_number, slice_location
                FROM instances
                WHERE study_instance_uid = $uid
                ORDER BY instance_number, slice_location, sop_instance_uid
                """;
            command.Parameters.AddWithValue("$uid", studyInstanceUid);

            var items = new List<InstanceRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                items.Add(ReadInstance(reader));
            }

            return items;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Walks directories on a thread-pool thread and never touches the database or the semaphore.
    /// Each matching path appears only once in the result, in discovery order.
    /// </summary>
    public Task<IReadOnlyList<string>> ScanExistingDicomFilesAsync(IEnumerable<string> directories, CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<string>>(() =>
        {
            var discovered = new List<string>();
            // Overlapping roots, such as a folder listed along with one of its subfolders, find
            // the same file twice under recursion, and this case-insensitive set keeps only the
            // first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each extension runs its own recursive enumeration, so a directory tree is walked
            // once per extension.
            var extensions = new[] { ".dcm", ".dicom", ".dico", ".img" };

            foreach (var dir in directories)
            {
                // Missing directories are skipped quietly instead of failing the whole scan.
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                foreach (var ext in extensions)
                {
                    IEnumerable<string> files;
                    try
                    {
                        // AttributesToSkip = 0 includes hidden and system files, which default
                        // options would leave out, and IgnoreInaccessible skips folders that
                        // cannot be opened.
                        files = Directory.EnumerateFiles(dir, $"*{ext}", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
                    }
                    catch
                    {
                        // A failure while setting up one extension's enumeration skips only that
                        // extension for this directory.
                        continue;
                    }

                    foreach (var file in files)
                    {
                        // Cancellation is checked once per file, so a long scan stops soon after
                        // the token fires and the task ends cancelled.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (seen.Add(file))
                        {
                            discovered.Add(file);
                        }
                    }
                }
            }

            return discovered;
        }, cancellationToken);
    }

    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // journal_mode=WAL is stored in the database file once set, while synchronous and
        // temp_store apply only to this connection, which is why they run on every open.
        command.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Ordinals 0 to 7 must match the SELECT lists in QueryStudiesAsync and GetStudyAsync. The two
    /// timestamps are parsed as round-trip strings, as BindStudyParameters writes them.
    /// </summary>
    private static StudyRecord ReadStudy(SqliteDataReader reader) => new()
    {
        StudyInstanceUid = reader.GetString(0),
        PatientId = reader.GetString(1),
        PatientName = reader.GetString(2),
        StudyDate = reader.GetString(3),
        Modality = reader.GetString(4),
        InstanceCount = reader.GetInt32(5),
        CreatedAtUtc = DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        UpdatedAtUtc = DateTime.Parse(reader.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
    };

    /// <summary>
    /// Columns 4, 5, 6 and 11 are nullable in the schema and are checked with IsDBNull. The rest
    /// are NOT NULL and are read directly.
    /// </summary>
    private static InstanceRecord ReadInstance(SqliteDataReader reader) => new()
    {
        SopInstanceUid = reader.GetString(0),
        SeriesInstanceUid = reader.GetString(1),
        StudyInstanceUid = reader.GetString(2),
        FilePath = reader.GetString(3),
        ImagePositionPatient = reader.IsDBNull(4) ? null : reader.GetString(4),
        ImageOrientationPatient = reader.IsDBNull(5) ? null : reader.GetString(5),
        PixelSpacing = reader.IsDBNull(6) ? null : reader.GetString(6),
        Rows = reader.GetInt32(7),
        Columns = reader.GetInt32(8),
        BitsAllocated = reader.GetInt32(9),
        InstanceNumber = reader.GetInt32(10),
        SliceLocation = reader.IsDBNull(11) ? null : reader.GetDouble(11),
    };

    /// <summary>
    /// Parameter names must match the study upsert SQL used by both UpsertStudyAsync and
    /// UpsertStudyCoreAsync.
    /// </summary>
    private static void BindStudyParameters(SqliteCommand command, StudyRecord study)
    {
        command.Parameters.AddWithValue("$uid", study.StudyInstanceUid);
        command.Parameters.AddWithValue("$pid", study.PatientId);
        command.Parameters.AddWithValue("$pname", study.PatientName);
        command.Parameters.AddWithValue("$date", study.StudyDate);
        command.Parameters.AddWithValue("$modality", study.Modality);
        command.Parameters.AddWithValue("$count", study.InstanceCount);
        // Timestamps are stored as "O" round-trip text so ReadStudy can parse them back with their
        // DateTimeKind.
        command.Parameters.AddWithValue("$created", study.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updated", study.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Parameter names must match the instance upsert SQL shared by UpsertInstanceAsync and
    /// UpsertInstanceCoreAsync.
    /// </summary>
    private static void BindInstanceParameters(SqliteCommand command, InstanceRecord instance)
    {
        command.Parameters.AddWithValue("$sop", instance.SopInstanceUid);
        command.Parameters.AddWithValue("$series", instance.SeriesInstanceUid);
        command.Parameters.AddWithValue("$study", instance.StudyInstanceUid);
        command.Parameters.AddWithValue("$path", instance.FilePath);
        // Null fields are bound as DBNull.Value, so the nullable columns receive SQL NULL.
        command.Parameters.AddWithValue("$ipp", (object?)instance.ImagePositionPatient ?? DBNull.Value);
        command.Parameters.AddWithValue("$iop", (object?)instance.ImageOrientationPatient ?? DBNull.Value);
        command.Parameters.AddWithValue("$spacing", (object?)instance.PixelSpacing ?? DBNull.Value);
        command.Parameters.AddWithValue("$rows", instance.Rows);
        command.Parameters.AddWithValue("$columns", instance.Columns);
        command.Parameters.AddWithValue("$bits", instance.BitsAllocated);
        command.Parameters.AddWithValue("$number", instance.InstanceNumber);
        command.Parameters.AddWithValue("$slice", (object?)instance.SliceLocation ?? DBNull.Value);
    }

    /// <summary>
    /// Empties the ingest tables and returns the total number of rows deleted across all four.
    /// ct_monitor_dir is not in the list, so monitored directories survive.
    /// </summary>
    public async Task<int> ClearAllDataAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            var totalDeleted = 0;

            // Delete in order to respect foreign key constraints
            var tables = new[] { "instances", "series", "studies", "processed_files" };
            foreach (var table in tables)
            {
                await using var command = connection.CreateCommand();
                // SELECT changes() reports how many rows the DELETE just before it removed on this
                // connection. Each table is deleted in its own statement with no surrounding
                // transaction, so a failure partway leaves the earlier tables already empty.
                command.CommandText = $"DELETE FROM {table}; SELECT changes();";
                var result = await command.ExecuteScalarAsync(cancellationToken);
                totalDeleted += Convert.ToInt32(result);
            }

            return totalDeleted;
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---------------- CT monitored directories ----------------

    /// <summary>
    /// Returns all enabled monitored paths synchronously.
    /// </summary>
    public string[] QueryEnabledCtMonitorPaths()
    {
        // Synchronous Wait blocks the calling thread until the semaphore is free, so a long async
        // operation in progress delays this call.
        _lock.Wait();
        try
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT monitor_path FROM ct_monitor_dir WHERE enable = 1 ORDER BY software_name, monitor_path";
            var results = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                results.Add(reader.GetString(0));
            }

            return results.ToArray();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// enabledOnly is three-way: true returns enabled rows, false returns disabled rows, and null
    /// returns all rows, each sorted by software name and then path.
    /// </summary>
    public async Task<IReadOnlyList<CtMonitorDirectoryRecord>> QueryCtMonitorDirectoriesAsync(bool? enabledOnly = null, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Each branch holds a full fixed query, so no value from the caller enters the SQL
            // text.
            command.CommandText = enabledOnly switch
            {
                true => "SELECT id, software_name, software_type, monitor_path, detect_method, enable, status, source_file, last_dcm_count, create_time, last_check_time FROM ct_monitor_dir WHERE enable = 1 ORDER BY software_name, monitor_path",
                false => "SELECT id, software_name, software_type, monitor_path, detect_method, enable, status, source_file, last_dcm_count, create_time, last_check_time FROM ct_monitor_dir WHERE enable = 0 ORDER BY software_name, monitor_path",
                null => "SELECT id, software_name, software_type, monitor_path, detect_method, enable, status, source_file, last_dcm_count, create_time, last_check_time FROM ct_monitor_dir ORDER BY software_name, monitor_path",
            };

            var results = new List<CtMonitorDirectoryRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                results.Add(ReadCtMonitorDirectory(reader));
            }

            return results;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Looks up one monitored directory by its id and returns null when none exists.
    /// </summary>
    public async Task<CtMonitorDirectoryRecord?> GetCtMonitorDirectoryAsync(long id, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT id, software_name, software_type, monitor_path, detect_method, enable,
                       status, source_file, last_dcm_count, create_time, last_check_time
                FROM ct_monitor_dir WHERE id = $id
                """;
            command.Parameters.AddWithValue("$id", id);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAsync(cancellationToken) ? ReadCtMonitorDirectory(reader) : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Upserts a CT monitor directory, keyed by <c>monitor_path</c> (UNIQUE). A missing <c>Enable</c> value
    /// is stored as enabled; an existing source file is kept when none is supplied.
    /// </summary>
    public async Task UpsertCtMonitorDirectoryAsync(CtMonitorDirectoryUpsert upsert, string status, int lastDcmCount, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // On a first insert, one timestamp fills both create_time and last_check_time. On
            // conflict create_time is left alone, so it keeps the time the path was first
            // recorded.
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // enable 只在首次发现时写入：重新扫描保留用户对已有目录的启用/停用选择
            command.CommandText = """
                INSERT INTO ct_monitor_dir (
                    software_name, software_type, monitor_path, detect_method, enable,
                    status, source_file, last_dcm_count, create_time, last_check_time)
                VALUES ($name, $type, $path, $method, $enable, $status, $source, $dcm, $now, $now)
                ON CONFLICT(monitor_path) DO UPDATE SET
                    software_name = excluded.software_name,
                    software_type = excluded.software_type,
                    detect_method = excluded.detect_method,
                    status = excluded.status,
                    source_file = COALESCE(excluded.source_file, ct_monitor_dir.source_file),
                    last_dcm_count = excluded.last_dcm_count,
                    last_check_time = excluded.last_check_time
                """;
            command.Parameters.AddWithValue("$name", upsert.SoftwareName);
            command.Parameters.AddWithValue("$type", upsert.SoftwareType);
            command.Parameters.AddWithValue("$path", upsert.MonitorPath);
            command.Parameters.AddWithValue("$method", upsert.DetectMethod);
            // The bool is stored as 1 or 0, which ReadCtMonitorDirectory turns back into a bool.
            command.Parameters.AddWithValue("$enable", upsert.Enable ? 1 : 0);
            command.Parameters.AddWithValue("$status", status);
            // A null source file binds SQL NULL, and the COALESCE in the conflict branch then
            // keeps the value already stored.
            command.Parameters.AddWithValue("$source", (object?)upsert.SourceFile ?? DBNull.Value);
            command.Parameters.AddWithValue("$dcm", lastDcmCount);
            command.Parameters.AddWithValue("$now", now);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Changes the enabled flag and also moves last_check_time to now.
    /// </summary>
    public async Task<bool> SetCtMonitorDirectoryEnabledAsync(long id, bool enable, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE ct_monitor_dir
                SET enable = $enable, last_check_time = $now
                WHERE id = $id
                """;
            command.Parameters.AddWithValue("$enable", enable ? 1 : 0);
            command.Parameters.AddWithValue("$now", now);
            command.Parameters.AddWithValue("$id", id);
            // Returns false when no row has that id, so callers can tell a missing directory from
            // a successful update.
            var affected = await command.ExecuteNonQueryAsync(cancellationToken);
            return affected > 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Updates status and DCM count of a monitored directory without touching software identity fields.
    /// </summary>
    public async Task UpdateCtMonitorDirectoryStatusAsync(long id, string status, int lastDcmCount, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Touches only status, count and check time. When no row has the id, nothing changes
            // and no error is raised.
            command.CommandText = """
                UPDATE ct_monitor_dir
                SET status = $status, last_dcm_count = $dcm, last_check_time = $now
                WHERE id = $id
                """;
            command.Parameters.AddWithValue("$status", status);
            command.Parameters.AddWithValue("$dcm", lastDcmCount);
            command.Parameters.AddWithValue("$now", now);
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Ordinals follow the shared column list of the CT monitor queries. source_file is the only
    /// nullable column and maps to null.
    /// </summary>
    private static CtMonitorDirectoryRecord ReadCtMonitorDirectory(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        SoftwareName = reader.GetString(1),
        SoftwareType = reader.GetString(2),
        MonitorPath = reader.GetString(3),
        DetectMethod = reader.GetString(4),
        Enable = reader.GetInt32(5) != 0,
        Status = reader.GetString(6),
        SourceFile = reader.IsDBNull(7) ? null : reader.GetString(7),
        LastDcmCount = reader.GetInt32(8),
        CreateTimeUtc = DateTime.Parse(reader.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        LastCheckTimeUtc = DateTime.Parse(reader.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
    };

    /// <summary>
    /// Only the semaphore needs releasing, because connections are opened and disposed inside each
    /// call. Methods called after this throw ObjectDisposedException when they try to take the
    /// semaphore.
    /// </summary>
    public void Dispose()
    {
        _lock.Dispose();
    }
}
