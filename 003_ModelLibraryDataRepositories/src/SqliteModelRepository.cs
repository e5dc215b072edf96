/*
 * Keeps a model library's index in one SQLite file, along with its categories, slicer-send
 * history, print setups, library folders, file-type settings, custom filters and ignored paths.
 * Each public method waits on the shared _gate, opens a fresh connection through OpenAsync, runs
 * its SQL and releases the gate in finally, so operations on one instance run one at a time.
 * OpenAsync also sets WAL journaling and creates any missing tables. Writes of more than one
 * statement run in a transaction that is committed only after every statement succeeds. The file
 * path links Models, ModelCategories, SlicerSendEvents and ModelPrintSetups. Those columns use
 * COLLATE NOCASE, and the in-memory lookups use OrdinalIgnoreCase to match.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using ModelLibrary.Core.Interfaces;
using ModelLibrary.Core.Models;

namespace ModelLibrary.Data.Repositories;

/// <summary>
/// Holds no open connection between calls. Only the connection string and the gate live as long as
/// the instance does, and every method connects, works and disposes within its own call.
/// </summary>
public sealed class SqliteModelRepository : IModelRepository
{
    /// <summary>
    /// The order of these columns fixes the ordinals ReadModel reads, Id at 0 through IsFavorite at
    /// 12. Adding or moving a column means changing both places together, or values land in the
    /// wrong properties.
    /// </summary>
    private const string SelectModelColumns =
        "Id, Name, FilePath, Format, FileSizeBytes, ModifiedUtcTicks, DateAddedUtcTicks, " +
        "ThumbnailPath, WidthMm, DepthMm, HeightMm, TriangleCount, IsFavorite";

    /// <summary>
    /// A conflict is detected on FilePath, whose NOCASE primary key matches paths that differ only
    /// in case. FilePath is left out of the SET list, so the stored spelling survives. Example: a
    /// row stored as C:\Models\Boat.STL, upserted with c:\models\boat.stl, keeps the first spelling
    /// but takes every other column from the new model, including Id.
    /// </summary>
    private const string UpsertSql =
        "INSERT INTO Models (Id, Name, FilePath, Format, FileSizeBytes, ModifiedUtcTicks, DateAddedUtcTicks, ThumbnailPath, WidthMm, DepthMm, HeightMm, TriangleCount, IsFavorite) " +
        "VALUES ($id, $name, $filePath, $format, $fileSizeBytes, $modifiedUtcTicks, $dateAddedUtcTicks, $thumbnailPath, $widthMm, $depthMm, $heightMm, $triangleCount, $isFavorite) " +
        "ON CONFLICT(FilePath) DO UPDATE SET " +
        "    Id = excluded.Id, " +
        "    Name = excluded.Name, " +
        "    Format = excluded.Format, " +
        "    FileSizeBytes = excluded.FileSizeBytes, " +
        "    ModifiedUtcTicks = excluded.ModifiedUtcTicks, " +
        "    DateAddedUtcTicks = excluded.DateAddedUtcTicks, " +
        "    ThumbnailPath = excluded.ThumbnailPath, " +
        "    WidthMm = excluded.WidthMm, " +
        "    DepthMm = excluded.DepthMm, " +
        "    HeightMm = excluded.HeightMm, " +
        "    TriangleCount = excluded.TriangleCount, " +
        "    IsFavorite = excluded.IsFavorite;";

    /// <summary>
    /// Built once in the constructor. Every OpenAsync call creates a new connection from this
    /// string.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// A count of one makes this a mutex over all public operations of this instance. SemaphoreSlim
    /// is not reentrant, so a public method must never call another public method while holding it.
    /// Shared work goes through static helpers that take the already open connection and
    /// transaction instead.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// With no path given, the database lives under the local application-data folder as
    /// ModelLibrary\models.db. The folder is created up front because SQLite creates a missing
    /// database file but not missing directories.
    /// </summary>
    public SqliteModelRepository(string? databasePath = null)
    {
        var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var databaseFile = databasePath ?? Path.Combine(appDataFolder, "ModelLibrary", "models.db");
        var directory = Path.GetDirectoryName(databaseFile);
        // A bare file name has an empty directory part. In that case nothing is created, and the
        // file resolves against the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The builder quotes the path where needed, so spaces or semicolons in it cannot break the
        // connection string.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile
        }.ToString();
    }

    public async Task<IReadOnlyList<ModelItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside try on purpose. If it throws on cancellation, the gate was never
        // taken, and finally must not release it.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The connection is disposed when the try block ends, which happens before finally
            // releases the gate. The next caller therefore never overlaps this connection.
            await using var connection = await OpenAsync(cancellationToken);
            var models = new List<ModelItem>();

            await using (var command = connection.CreateCommand())
            {
                // The first pass reads every model. Their categories and slicer counts start empty
                // and are filled by the two passes below.
                command.CommandText = $"SELECT {SelectModelColumns} FROM Models;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    models.Add(ReadModel(reader));
                }
            }

            // Attach categories with a second pass rather than joining in the
            // model query — keeps each model's categories as its own in-memory
            // list and avoids GROUP_CONCAT-style reassembly.
            var categoriesByPath = new Dictionary<string, List<Category>>(StringComparer.OrdinalIgnoreCase);
            await using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT ModelCategories.FilePath, Categories.Id, Categories.Name " +
                    "FROM ModelCategories JOIN Categories ON Categories.Id = ModelCategories.CategoryId;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var filePath = reader.GetString(0);
                    // Category Ids are stored as Guid text. A malformed value makes Guid.Parse
                    // throw, and the whole read fails.
                    var category = new Category(Guid.Parse(reader.GetString(1)), reader.GetString(2));
                    // The dictionary is keyed case-insensitively, matching the NOCASE FilePath
                    // columns. A link stored for a.stl therefore still attaches to a model stored
                    // as A.STL.
                    if (!categoriesByPath.TryGetValue(filePath, out var list))
                    {
                        categoriesByPath[filePath] = list = new List<Category>();
                    }

                    list.Add(category);
                }
            }

            foreach (var model in models)
            {
                // Links whose path has no model row are gathered above but never looked up here,
                // so they do not appear in the result.
                if (categoriesByPath.TryGetValue(model.FilePath, out var categories))
                {
                    foreach (var category in categories)
                    {
                        model.Categories.Add(category);
                    }
                }
            }

            // Same second-pass approach as categories: one aggregate query for
            // counts + most-recent timestamps, matched to models in-memory, rather
            // than a per-model correlated subquery.
            var slicerSendsByPath = new Dictionary<string, (int Count, long LastTicks)>(StringComparer.OrdinalIgnoreCase);
            await using (var command = connection.CreateCommand())
            {
                // GROUP BY uses the column's NOCASE collation, so events for different casings of
                // one path fold into one group. Example: three events with ticks 100, 250 and 180
                // give Count 3 and LastTicks 250.
                command.CommandText =
                    "SELECT FilePath, COUNT(*), MAX(SentUtcTicks) " +
                    "FROM SlicerSendEvents " +
                    "GROUP BY FilePath;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    slicerSendsByPath[reader.GetString(0)] = (reader.GetInt32(1), reader.GetInt64(2));
                }
            }

            foreach (var model in models)
            {
                // Models with no send events are left untouched here and keep their count and
                // last-sent values as constructed.
                if (slicerSendsByPath.TryGetValue(model.FilePath, out var sends))
                {
                    model.SentToSlicerCount = sends.Count;
                    // Ticks are read back as UTC, the same way RecordSlicerSendAsync stored them.
                    model.LastSentToSlicerUtc = new DateTime(sends.LastTicks, DateTimeKind.Utc);
                }
            }

            return models;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Inserts a new row or overwrites the one with the same path. The model's categories and
    /// slicer counts are not written by this call.
    /// </summary>
    public async Task UpsertAsync(ModelItem model, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            // CreateUpsertCommand declares the parameters and BindModel fills them. Both must
            // agree with the parameter names used in UpsertSql.
            await using var command = CreateUpsertCommand(connection);
            BindModel(command, model);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Upserts every <paramref name="models"/> entry inside one transaction, so a
    /// 10,000-model library costs one connection/transaction instead of thousands.
    /// </summary>
    public async Task SaveAllAsync(IEnumerable<ModelItem> models, CancellationToken cancellationToken = default)
    {
        // A collection passed in is used as is. Any other sequence is copied once, before the gate
        // is taken, so a lazy query is evaluated outside the lock.
        var snapshot = models as IReadOnlyCollection<ModelItem> ?? models.ToArray();

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            // An exception or cancellation skips Commit. Disposing the uncommitted transaction
            // then rolls it back, so either every model is saved or none is.
            await using var transaction = connection.BeginTransaction();

            await using (var upsertCommand = CreateUpsertCommand(connection))
            {
                // One command is built and rebound for each model rather than rebuilt every time.
                // It must join the transaction, or its writes would fall outside it.
                upsertCommand.Transaction = transaction;

                foreach (var model in snapshot)
                {
                    // The token is checked per model, so a long save stops between rows. The
                    // rollback then drops the rows already written in this call.
                    cancellationToken.ThrowIfCancellationRequested();
                    BindModel(upsertCommand, model);
                    await upsertCommand.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearLibraryAsync(CancellationToken cancellationToken = default)
    {
        // Deletes every row in the library database in one transaction. Deliberately calls
        // neither DeleteIndexEntriesCoreAsync (which deletes by a known set of file paths)
        // nor SaveAllAsync (which upserts a given set of models) -- this is a whole-table
        // wipe, not a subset operation, and reuses neither.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // EnabledFileTypes and CustomFileFilters are not in this list, so file-type settings
            // survive a clear. All seven statements run as one batch inside the transaction, so a
            // failure partway leaves every table as it was.
            command.CommandText =
                "DELETE FROM Models;\n" +
                "DELETE FROM IgnoredPaths;\n" +
                "DELETE FROM ModelCategories;\n" +
                "DELETE FROM Categories;\n" +
                "DELETE FROM SlicerSendEvents;\n" +
                "DELETE FROM ModelPrintSetups;\n" +
                "DELETE FROM LibraryFolders;";
            await command.ExecuteNonQueryAsync(cancellationToken);

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RecordSlicerSendAsync(IReadOnlyCollection<string> filePaths, DateTime sentUtc, CancellationToken cancellationToken = default)
    {
        // An empty list returns before taking the gate or opening the database, so no schema work
        // happens either.
        if (filePaths.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Inserts one row per path per call, all with the same timestamp. A path listed twice
            // gets two events and counts twice in GetAllAsync.
            command.CommandText = "INSERT INTO SlicerSendEvents (FilePath, SentUtcTicks) VALUES ($path, $sentUtcTicks);";
            var pathParameter = command.Parameters.Add("$path", SqliteType.Text);
            var ticksParameter = command.Parameters.Add("$sentUtcTicks", SqliteType.Integer);

            foreach (var path in filePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                pathParameter.Value = path;
                // Ticks are stored as they are given, and sentUtc's Kind is not checked.
                // GetAllAsync reads them back as UTC.
                ticksParameter.Value = sentUtc.Ticks;
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<ModelPrintSetup>> GetPrintSetupsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Returns the newest setup first, ordered by UpdatedUtcTicks.
            command.CommandText =
                "SELECT FilePath, ModelName, FilamentBrand, Material, Finish, Color, Slicer, AiAssistant, UpdatedUtcTicks " +
                "FROM ModelPrintSetups " +
                "ORDER BY UpdatedUtcTicks DESC;";

            var setups = new List<ModelPrintSetup>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // All eight text columns are NOT NULL in the schema, which is why GetString is
                // called without null checks.
                setups.Add(new ModelPrintSetup(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.GetString(7),
                    new DateTime(reader.GetInt64(8), DateTimeKind.Utc)));
            }

            return setups;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SavePrintSetupAsync(ModelPrintSetup setup, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Keyed by FilePath with NOCASE. Saving a setup for a path already stored, in any
            // casing, replaces every other column and keeps the stored path spelling.
            command.CommandText =
                "INSERT INTO ModelPrintSetups (FilePath, ModelName, FilamentBrand, Material, Finish, Color, Slicer, AiAssistant, UpdatedUtcTicks) " +
                "VALUES ($filePath, $modelName, $filamentBrand, $material, $finish, $color, $slicer, $aiAssistant, $updatedUtcTicks) " +
                "ON CONFLICT(FilePath) DO UPDATE SET " +
                "    ModelName = excluded.ModelName, " +
                "    FilamentBrand = excluded.FilamentBrand, " +
                "    Material = excluded.Material, " +
                "    Finish = excluded.Finish, " +
                "    Color = excluded.Color, " +
                "    Slicer = excluded.Slicer, " +
                "    AiAssistant = excluded.AiAssistant, " +
                "    UpdatedUtcTicks = excluded.UpdatedUtcTicks;";
            command.Parameters.AddWithValue("$filePath", setup.FilePath);
            command.Parameters.AddWithValue("$modelName", setup.ModelName);
            command.Parameters.AddWithValue("$filamentBrand", setup.FilamentBrand);
            command.Parameters.AddWithValue("$material", setup.Material);
            command.Parameters.AddWithValue("$finish", setup.Finish);
            command.Parameters.AddWithValue("$color", setup.Color);
            command.Parameters.AddWithValue("$slicer", setup.Slicer);
            command.Parameters.AddWithValue("$aiAssistant", setup.AiAssistant);
            // The time is stored as raw ticks and read back by GetPrintSetupsAsync as UTC.
            command.Parameters.AddWithValue("$updatedUtcTicks", setup.UpdatedUtc.Ticks);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveMissingFilesAsync(CancellationToken cancellationToken = default)
    {
        // Reads paths, filters with File.Exists (filesystem, no DB), and deletes --
        // all inside one transaction, since this is a destructive cross-table prune.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();

            var paths = new List<string>();
            await using (var readCommand = connection.CreateCommand())
            {
                // The read joins the transaction, so the path list and the deletes that follow see
                // one consistent state.
                readCommand.Transaction = transaction;
                readCommand.CommandText = "SELECT FilePath FROM Models;";
                await using var reader = await readCommand.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    paths.Add(reader.GetString(0));
                }
            }

            // File.Exists also returns false when a path is malformed or cannot be accessed, so
            // such entries are pruned as well. For those paths the model rows, category links,
            // send history and print setups are deleted. IgnoredPaths and LibraryFolders are left
            // alone.
            var missing = paths.Where(path => !File.Exists(path)).ToArray();
            // When nothing is missing, the helper returns at once, and the commit that follows
            // writes nothing.
            await DeleteIndexEntriesCoreAsync(connection, transaction, missing, cancellationToken);

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteIndexEntriesAsync(
        IReadOnlyCollection<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        // Empty input returns before the gate is taken. The core helper repeats this check for
        // RemoveMissingFilesAsync, whose list may be empty.
        if (filePaths.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();
            await DeleteIndexEntriesCoreAsync(connection, transaction, filePaths, cancellationToken);
            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs under the caller's gate and transaction, so it takes neither itself. Its commands must
    /// be enlisted in that transaction to be undone together with everything else.
    /// </summary>
    private static async Task DeleteIndexEntriesCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyCollection<string> filePaths,
        CancellationToken cancellationToken)
    {
        if (filePaths.Count == 0)
        {
            return;
        }

        // Table names come only from this fixed array and never from input, which is why they can
        // be spliced into the SQL text. Each table gets one command reused for every path.
        // Example: four tables and 50 paths run 200 DELETEs.
        string[] tables = ["Models", "ModelCategories", "SlicerSendEvents", "ModelPrintSetups"];
        foreach (var table in tables)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The comparison uses the FilePath column's NOCASE collation, so a path that differs
            // only in case still matches its row.
            command.CommandText = $"DELETE FROM {table} WHERE FilePath = $path;";
            var parameter = command.Parameters.Add("$path", SqliteType.Text);

            foreach (var filePath in filePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                parameter.Value = filePath;
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }

    public async Task<IReadOnlyList<LibraryFolder>> GetLibraryFoldersAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Folders are ordered by the time they were added, with the path breaking ties for
            // folders added at the same tick.
            command.CommandText =
                "SELECT Path, AddedUtcTicks, LastScannedUtcTicks, ItemCount " +
                "FROM LibraryFolders ORDER BY AddedUtcTicks, Path;";

            var folders = new List<LibraryFolder>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                folders.Add(new LibraryFolder(
                    reader.GetString(0),
                    new DateTime(reader.GetInt64(1), DateTimeKind.Utc))
                {
                    // LastScannedUtcTicks is the only nullable column here. NULL means the folder
                    // has no recorded scan.
                    LastScannedUtc = reader.IsDBNull(2) ? null : new DateTime(reader.GetInt64(2), DateTimeKind.Utc),
                    ItemCount = reader.GetInt32(3)
                });
            }

            return folders;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveLibraryFolderAsync(LibraryFolder folder, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Path = excluded.Path is set on conflict. Saving C:\Prints over a stored c:\prints
            // therefore rewrites the stored spelling, unlike the model upsert, which keeps its
            // own.
            command.CommandText =
                "INSERT INTO LibraryFolders (Path, AddedUtcTicks, LastScannedUtcTicks, ItemCount) " +
                "VALUES ($path, $addedUtcTicks, $lastScannedUtcTicks, $itemCount) " +
                "ON CONFLICT(Path) DO UPDATE SET " +
                "    Path = excluded.Path, " +
                "    AddedUtcTicks = excluded.AddedUtcTicks, " +
                "    LastScannedUtcTicks = excluded.LastScannedUtcTicks, " +
                "    ItemCount = excluded.ItemCount;";
            command.Parameters.AddWithValue("$path", folder.Path);
            command.Parameters.AddWithValue("$addedUtcTicks", folder.AddedUtc.Ticks);
            // A null LastScannedUtc is bound as DBNull, so the column stores NULL, which the read
            // path maps back to null.
            command.Parameters.AddWithValue("$lastScannedUtcTicks", (object?)folder.LastScannedUtc?.Ticks ?? DBNull.Value);
            command.Parameters.AddWithValue("$itemCount", folder.ItemCount);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveLibraryFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Only the folder row is deleted. Models indexed from that folder stay in Models until
            // they are removed by path.
            command.CommandText = "DELETE FROM LibraryFolders WHERE Path = $path;";
            command.Parameters.AddWithValue("$path", path);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlySet<string>> GetEnabledFileTypesAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT Extension FROM EnabledFileTypes;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // OrdinalIgnoreCase matches the NOCASE key, so .STL and .stl test equal in the
            // returned set.
            var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(cancellationToken))
            {
                extensions.Add(reader.GetString(0));
            }

            return extensions;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveEnabledFileTypesAsync(
        IReadOnlyCollection<string> extensions,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();

            // The list is replaced as a whole: cleared, then refilled, in one transaction. A
            // failure keeps the old list, and an empty collection leaves the table empty.
            await using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM EnabledFileTypes;";
                await clear.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // OR IGNORE drops entries that are equal under NOCASE. Example: [".stl", ".STL"]
                // stores one row instead of failing the primary key.
                insert.CommandText = "INSERT OR IGNORE INTO EnabledFileTypes(Extension) VALUES ($extension);";
                var parameter = insert.Parameters.Add("$extension", SqliteType.Text);
                foreach (var extension in extensions)
                {
                    parameter.Value = extension;
                    await insert.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<CustomFileFilter>> GetCustomFileFiltersAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Ordering by Position returns the filters in the order they were saved.
            command.CommandText = "SELECT Name, Extensions FROM CustomFileFilters ORDER BY Position;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var filters = new List<CustomFileFilter>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // Extensions are stored joined by commas. Splitting trims spaces and drops blank
                // pieces, so ".stl, .3mf,," yields [".stl", ".3mf"].
                var extensions = reader.GetString(1).Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                filters.Add(new CustomFileFilter(reader.GetString(0), extensions));
            }

            return filters;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveCustomFileFiltersAsync(
        IReadOnlyList<CustomFileFilter> filters,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();

            // Same replace-all pattern as the file types: the clear and the inserts share one
            // transaction, so a failed insert restores the previous filters.
            await using (var clear = connection.CreateCommand())
            {
                clear.Transaction = transaction;
                clear.CommandText = "DELETE FROM CustomFileFilters;";
                await clear.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO CustomFileFilters(Position, Name, Extensions) VALUES ($position, $name, $extensions);";
                var position = insert.Parameters.Add("$position", SqliteType.Integer);
                var name = insert.Parameters.Add("$name", SqliteType.Text);
                var extensions = insert.Parameters.Add("$extensions", SqliteType.Text);
                // Name is the NOCASE primary key. Two filters whose names differ only in case make
                // the second insert throw, and the whole save rolls back.
                for (var i = 0; i < filters.Count; i++)
                {
                    // The list index becomes Position, so the filters' order survives a round trip
                    // through GetCustomFileFiltersAsync.
                    position.Value = i;
                    name.Value = filters[i].Name;
                    // The split in GetCustomFileFiltersAsync reverses this join only while no
                    // extension contains a comma.
                    extensions.Value = string.Join(",", filters[i].Extensions);
                    await insert.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlySet<string>> GetIgnoredPathsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT FilePath FROM IgnoredPaths;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // The case-insensitive set matches the NOCASE key, so a lookup with any casing of a
            // stored path succeeds.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(cancellationToken))
            {
                paths.Add(reader.GetString(0));
            }

            return paths;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task IgnorePathAsync(string path, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // OR IGNORE turns ignoring an already ignored path, in any casing, into a no-op.
            command.CommandText = "INSERT OR IGNORE INTO IgnoredPaths(FilePath) VALUES ($path);";
            command.Parameters.AddWithValue("$path", path);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnignorePathAsync(string path, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Matches under NOCASE, so un-ignoring works whatever casing the path was ignored
            // with.
            command.CommandText = "DELETE FROM IgnoredPaths WHERE FilePath = $path;";
            command.Parameters.AddWithValue("$path", path);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<Category>> GetAllCategoriesAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Sorting uses NOCASE, so "apple" and "Banana" sort alphabetically rather than
            // uppercase first.
            command.CommandText = "SELECT Id, Name FROM Categories ORDER BY Name COLLATE NOCASE;";

            var categories = new List<Category>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                categories.Add(new Category(Guid.Parse(reader.GetString(0)), reader.GetString(1)));
            }

            return categories;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Category> GetOrCreateCategoryAsync(string name, CancellationToken cancellationToken = default)
    {
        // Null and whitespace-only names both become empty and are rejected before any database
        // work. Example: "  Terrain " is looked up and stored as "Terrain".
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Category name cannot be empty.", nameof(name));
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);

            // The lookup runs against the NOCASE UNIQUE Name column, so "terrain" finds a stored
            // "Terrain".
            var existingId = await FindCategoryIdAsync(connection, trimmed, cancellationToken);
            if (existingId is not null)
            {
                // The stored name is returned, whatever the case of the caller's input.
                await using var nameCommand = connection.CreateCommand();
                nameCommand.CommandText = "SELECT Name FROM Categories WHERE Id = $id;";
                nameCommand.Parameters.AddWithValue("$id", existingId.Value.ToString());
                return new Category(existingId.Value, (string)(await nameCommand.ExecuteScalarAsync(cancellationToken))!);
            }

            // Ids are new Guids stored as text, the same format Guid.Parse reads back everywhere
            // else.
            var id = Guid.NewGuid();
            try
            {
                await using var insertCommand = connection.CreateCommand();
                insertCommand.CommandText = "INSERT INTO Categories (Id, Name) VALUES ($id, $name);";
                insertCommand.Parameters.AddWithValue("$id", id.ToString());
                insertCommand.Parameters.AddWithValue("$name", trimmed);
                await insertCommand.ExecuteNonQueryAsync(cancellationToken);
                return new Category(id, trimmed);
            }
            catch (SqliteException)
            {
                // UNIQUE (COLLATE NOCASE) race with another caller — return the
                // row that now exists instead of surfacing a constraint error.
                var raced = await FindCategoryIdAsync(connection, trimmed, cancellationToken);
                if (raced is not null)
                {
                    return new Category(raced.Value, trimmed);
                }

                // Any other failure that leaves no matching row behind is rethrown unchanged.
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RenameCategoryAsync(Guid categoryId, string newName, CancellationToken cancellationToken = default)
    {
        // Trimmed and checked exactly as in GetOrCreateCategoryAsync, so a rename cannot store an
        // empty or padded name.
        var trimmed = newName?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Category name cannot be empty.", nameof(newName));
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // A name already used by another category, in any casing, breaks the UNIQUE constraint
            // and throws SqliteException. An unknown id updates no rows and raises no error.
            command.CommandText = "UPDATE Categories SET Name = $name WHERE Id = $id;";
            command.Parameters.AddWithValue("$name", trimmed);
            command.Parameters.AddWithValue("$id", categoryId.ToString());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteCategoryAsync(Guid categoryId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            // Links are removed first, then the category, in one transaction, so no
            // ModelCategories row is left pointing at a deleted Id.
            await using var transaction = connection.BeginTransaction();

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM ModelCategories WHERE CategoryId = $id;";
                command.Parameters.AddWithValue("$id", categoryId.ToString());
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM Categories WHERE Id = $id;";
                command.Parameters.AddWithValue("$id", categoryId.ToString());
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AddCategoryToModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // OR IGNORE makes a repeated link a no-op. Neither the path nor the category is
            // checked to exist, since the schema declares no foreign keys.
            command.CommandText = "INSERT OR IGNORE INTO ModelCategories (FilePath, CategoryId) VALUES ($path, $categoryId);";
            command.Parameters.AddWithValue("$path", filePath);
            command.Parameters.AddWithValue("$categoryId", categoryId.ToString());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveCategoryFromModelAsync(string filePath, Guid categoryId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // Removing a link that does not exist deletes nothing and raises no error.
            command.CommandText = "DELETE FROM ModelCategories WHERE FilePath = $path AND CategoryId = $categoryId;";
            command.Parameters.AddWithValue("$path", filePath);
            command.Parameters.AddWithValue("$categoryId", categoryId.ToString());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null when no row matches, because ExecuteScalarAsync yields null for an empty
    /// result. Callers pass the open connection, since this runs inside the gate.
    /// </summary>
    private static async Task<Guid?> FindCategoryIdAsync(
        SqliteConnection connection,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id FROM Categories WHERE Name = $name;";
        command.Parameters.AddWithValue("$name", name);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return result is string id ? Guid.Parse(id) : null;
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. Every public method does so
    /// with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            await using (var pragmaCommand = connection.CreateCommand())
            {
                pragmaCommand.CommandText = "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;";
                await pragmaCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // Schema creation runs on every open. Every statement uses IF NOT EXISTS, so repeats
            // change nothing.
            await EnsureSchemaAsync(connection, cancellationToken);
            return connection;
        }
        catch
        {
            // A failed or cancelled open returns no connection, so it is disposed here.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Creates tables and the index only when they are absent. It never alters an existing table,
    /// so a column added below will not appear in a database file that already has that table.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Path keys use NOCASE, so paths differing only in ASCII case share one row.
        // ModelCategories' composite key blocks duplicate links. SlicerSendEvents has no key,
        // holding one row per send, and is indexed on FilePath for the deletes and the grouping.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS Models (
    Id TEXT NOT NULL,
    Name TEXT NOT NULL,
    FilePath TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    Format TEXT NOT NULL,
    FileSizeBytes INTEGER NOT NULL,
    ModifiedUtcTicks INTEGER NOT NULL,
    DateAddedUtcTicks INTEGER NOT NULL,
    ThumbnailPath TEXT NULL,
    WidthMm REAL NULL,
    DepthMm REAL NULL,
    HeightMm REAL NULL,
    TriangleCount INTEGER NULL,
    IsFavorite INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS IgnoredPaths (
    FilePath TEXT NOT NULL COLLATE NOCASE PRIMARY KEY
);
CREATE TABLE IF NOT EXISTS Categories (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL COLLATE NOCASE UNIQUE
);
CREATE TABLE IF NOT EXISTS ModelCategories (
    FilePath TEXT NOT NULL COLLATE NOCASE,
    CategoryId TEXT NOT NULL,
    PRIMARY KEY (FilePath, CategoryId)
);
CREATE TABLE IF NOT EXISTS SlicerSendEvents (
    FilePath TEXT NOT NULL COLLATE NOCASE,
    SentUtcTicks INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_SlicerSendEvents_FilePath ON SlicerSendEvents(FilePath);
CREATE TABLE IF NOT EXISTS ModelPrintSetups (
    FilePath TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    ModelName TEXT NOT NULL,
    FilamentBrand TEXT NOT NULL,
    Material TEXT NOT NULL,
    Finish TEXT NOT NULL,
    Color TEXT NOT NULL,
    Slicer TEXT NOT NULL,
    AiAssistant TEXT NOT NULL,
    UpdatedUtcTicks INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS LibraryFolders (
    Path TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    AddedUtcTicks INTEGER NOT NULL,
    LastScannedUtcTicks INTEGER NULL,
    ItemCount INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS EnabledFileTypes (
    Extension TEXT NOT NULL COLLATE NOCASE PRIMARY KEY
);
CREATE TABLE IF NOT EXISTS CustomFileFilters (
    Position INTEGER NOT NULL,
    Name TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    Extensions TEXT NOT NULL
);
-- Scratch space SaveAllAsync uses to compute "rows no longer in the current
-- snapshot" via a set difference instead of an in-memory diff. Temp tables are
-- connection-scoped; Microsoft.Data.Sqlite can hand back a pooled native
-- connection that already has this table, hence IF NOT EXISTS here and an
-- explicit DELETE before each use.
CREATE TEMP TABLE IF NOT EXISTS CurrentPaths (
    FilePath TEXT NOT NULL COLLATE NOCASE PRIMARY KEY
);
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Declares all 13 parameters once, with their SQLite types. The caller owns and disposes the
    /// returned command, and BindModel sets values before each execution.
    /// </summary>
    private static SqliteCommand CreateUpsertCommand(SqliteConnection connection)
    {
        var command = connection.CreateCommand();
        command.CommandText = UpsertSql;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$name", SqliteType.Text);
        command.Parameters.Add("$filePath", SqliteType.Text);
        command.Parameters.Add("$format", SqliteType.Text);
        command.Parameters.Add("$fileSizeBytes", SqliteType.Integer);
        command.Parameters.Add("$modifiedUtcTicks", SqliteType.Integer);
        command.Parameters.Add("$dateAddedUtcTicks", SqliteType.Integer);
        command.Parameters.Add("$thumbnailPath", SqliteType.Text);
        command.Parameters.Add("$widthMm", SqliteType.Real);
        command.Parameters.Add("$depthMm", SqliteType.Real);
        command.Parameters.Add("$heightMm", SqliteType.Real);
        command.Parameters.Add("$triangleCount", SqliteType.Integer);
        command.Parameters.Add("$isFavorite", SqliteType.Integer);
        return command;
    }

    /// <summary>
    /// Nullable fields are bound as DBNull, so their columns store NULL. Every value is overwritten
    /// on each call, so nothing from the previous model carries over when the command is reused.
    /// </summary>
    private static void BindModel(SqliteCommand command, ModelItem model)
    {
        command.Parameters["$id"].Value = model.Id.ToString();
        command.Parameters["$name"].Value = model.Name;
        command.Parameters["$filePath"].Value = model.FilePath;
        command.Parameters["$format"].Value = model.Format;
        command.Parameters["$fileSizeBytes"].Value = model.FileSizeBytes;
        command.Parameters["$modifiedUtcTicks"].Value = model.ModifiedUtc.Ticks;
        command.Parameters["$dateAddedUtcTicks"].Value = model.DateAddedUtc.Ticks;
        command.Parameters["$thumbnailPath"].Value = (object?)model.ThumbnailPath ?? DBNull.Value;
        command.Parameters["$widthMm"].Value = (object?)model.WidthMm ?? DBNull.Value;
        command.Parameters["$depthMm"].Value = (object?)model.DepthMm ?? DBNull.Value;
        command.Parameters["$heightMm"].Value = (object?)model.HeightMm ?? DBNull.Value;
        command.Parameters["$triangleCount"].Value = (object?)model.TriangleCount ?? DBNull.Value;
        command.Parameters["$isFavorite"].Value = model.IsFavorite;
    }

    /// <summary>
    /// Reads by ordinal in SelectModelColumns order. Only ThumbnailPath, the three dimensions and
    /// TriangleCount are nullable, matching the schema. IsFavorite is read back with GetBoolean
    /// from the integer column.
    /// </summary>
    private static ModelItem ReadModel(SqliteDataReader reader)
    {
        return new ModelItem
        {
            Id = Guid.Parse(reader.GetString(0)),
            Name = reader.GetString(1),
            FilePath = reader.GetString(2),
            Format = reader.GetString(3),
            FileSizeBytes = reader.GetInt64(4),
            ModifiedUtc = new DateTime(reader.GetInt64(5), DateTimeKind.Utc),
            DateAddedUtc = new DateTime(reader.GetInt64(6), DateTimeKind.Utc),
            ThumbnailPath = reader.IsDBNull(7) ? null : reader.GetString(7),
            WidthMm = reader.IsDBNull(8) ? null : reader.GetDouble(8),
            DepthMm = reader.IsDBNull(9) ? null : reader.GetDouble(9),
            HeightMm = reader.IsDBNull(10) ? null : reader.GetDouble(10),
            TriangleCount = reader.IsDBNull(11) ? null : reader.GetInt64(11),
            IsFavorite = reader.GetBoolean(12)
        };
    }
}
