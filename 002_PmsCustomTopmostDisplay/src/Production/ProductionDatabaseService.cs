/*
 * Finds the source Access database, keeps a working copy beside it, and records each outcome in
 * the memory store's "production" checklist. Prepare resolves the source from an explicit path,
 * then from the newest matching file in the directory, then from the path remembered after an
 * earlier success. It returns null when no source is found, and a context with a failure status
 * when the file is missing or the copy fails. A copy is made when the working file is absent,
 * differs in size or is more than a second older; it is written to a temp file, then moved onto
 * the working name, or onto a versioned name if that move fails.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PmsCustomTopmostDisplay.Memory;

namespace PmsCustomTopmostDisplay.Production
{
    internal sealed class ProductionDatabaseService
    {
        private const string MemoryArea = "production";
        /// <summary>
        /// The source path stored under this key is the last fallback in ResolveSourcePath.
        /// </summary>
        private const string SourceDatabaseKey = "source_database_path";
        private const string WorkingDatabaseKey = "working_database_path";

        private readonly FlotingMemoryStore _memoryStore;

        public ProductionDatabaseService(FlotingMemoryStore memoryStore)
        {
            _memoryStore = memoryStore;
        }

        public ProductionDatabaseContext Prepare(string databasePath, string databaseDirectory)
        {
            var sourcePath = ResolveSourcePath(databasePath, databaseDirectory);
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                _memoryStore.WriteChecklistItem(MemoryArea, "source_database", "missing", "not configured", "database path or database directory");
                SupportFetcherFallback.Trigger("quickcheck", databaseDirectory);
                return null;
            }

            if (!File.Exists(sourcePath))
            {
                _memoryStore.WriteChecklistItem(MemoryArea, "source_database", "missing", sourcePath, "existing source .accdb");
                SupportFetcherFallback.Trigger("quickcheck", Path.GetDirectoryName(sourcePath));
                // A working path is still computed, so the context names where the copy would go.
                return new ProductionDatabaseContext(sourcePath, BuildWorkingDatabasePath(sourcePath), false, "Source database missing");
            }

            _memoryStore.WriteChecklistItem(MemoryArea, "source_database", "passed", sourcePath, "existing source .accdb");

            var workingPath = BuildWorkingDatabasePath(sourcePath);
            var createdWorkingCopy = false;
            var refreshedWorkingCopy = false;
            try
            {
                if (WorkingCopyNeedsRefresh(sourcePath, workingPath))
                {
                    // This must be read before RefreshWorkingCopy runs, because afterwards the
                    // file exists; when a copy happens, exactly one of the two flags ends up true.
                    createdWorkingCopy = !File.Exists(workingPath);
                    // Reassigned because the refresh may return a versioned path rather than the
                    // preferred one.
                    workingPath = RefreshWorkingCopy(sourcePath, workingPath);
                    refreshedWorkingCopy = !createdWorkingCopy;
                }
            }
            catch (Exception exception)
            {
                _memoryStore.WriteChecklistItem(MemoryArea, "working_database", "failed", exception.Message, "copy " + sourcePath + " to " + workingPath);
                SupportFetcherFallback.Trigger("repair", Path.GetDirectoryName(sourcePath));
                return new ProductionDatabaseContext(sourcePath, workingPath, false, "Working database failed: " + exception.Message);
            }

            // Paths are remembered only after success, and the stored working path may be a
            // versioned one.
            _memoryStore.WriteText(MemoryArea, SourceDatabaseKey, sourcePath);
            _memoryStore.WriteText(MemoryArea, WorkingDatabaseKey, workingPath);
            _memoryStore.WriteChecklistItem(MemoryArea, "working_database", "passed", workingPath, createdWorkingCopy ? "created working copy" : refreshedWorkingCopy ? "refreshed working copy" : "working copy present");
            _memoryStore.WriteChecklistItem(MemoryArea, "startup_check", "passed", "required content is present", "source database and working database ready");

            return new ProductionDatabaseContext(sourcePath, workingPath, createdWorkingCopy || refreshedWorkingCopy, createdWorkingCopy ? "Working database created" : refreshedWorkingCopy ? "Working database refreshed" : "Working database ready");
        }

        private string ResolveSourcePath(string databasePath, string databaseDirectory)
        {
            if (!string.IsNullOrWhiteSpace(databasePath))
            {
                // An explicit path wins even if the file is absent; Prepare checks existence
                // afterwards.
                return Path.GetFullPath(databasePath);
            }

            if (!string.IsNullOrWhiteSpace(databaseDirectory) && Directory.Exists(databaseDirectory))
            {
                // Generated working copies also match "pms*" and are filtered out, so they are
                // never chosen as a source.
                var accessDatabases = Directory.GetFiles(databaseDirectory, "pms*.accdb", SearchOption.TopDirectoryOnly)
                    .Where(path => !IsWorkingDatabase(path))
                    .ToList();
                // Files named "pms" plus digits only, such as pms01.accdb, are preferred; the
                // newest of any remaining file is the fallback.
                var newestMainCompany = accessDatabases
                    .Where(IsMainCompanyDatabase)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                if (newestMainCompany == null)
                {
                    newestMainCompany = accessDatabases
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault();
                }

                if (!string.IsNullOrWhiteSpace(newestMainCompany))
                {
                    return Path.GetFullPath(newestMainCompany);
                }
            }

            var rememberedSource = _memoryStore.ReadText(MemoryArea, SourceDatabaseKey);
            if (!string.IsNullOrWhiteSpace(rememberedSource))
            {
                // Returned without an existence check; Prepare's File.Exists test covers it.
                return rememberedSource;
            }

            return null;
        }

        private static string BuildWorkingDatabasePath(string sourcePath)
        {
            var directory = Path.GetDirectoryName(sourcePath) ?? "";
            var name = Path.GetFileNameWithoutExtension(sourcePath);
            var extension = Path.GetExtension(sourcePath);
            // Examples: "pmswt01" becomes "PmsArAi01", "pms01" becomes "pmsarai01", "shop" becomes
            // "pmsaraishop", and a name already starting with "pmsarai" is kept as is.
            var workingName = name.StartsWith("pmsarai", StringComparison.OrdinalIgnoreCase)
                ? name
                : name.StartsWith("pmswt", StringComparison.OrdinalIgnoreCase)
                    ? "PmsArAi" + name.Substring(5)
                    : name.StartsWith("pms", StringComparison.OrdinalIgnoreCase)
                        ? "pmsarai" + name.Substring(3)
                        : "pmsarai" + name;
            return Path.Combine(directory, workingName + extension);
        }

        private static bool IsWorkingDatabase(string path)
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            return fileName.StartsWith("pmsarai", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("pmsfloting", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMainCompanyDatabase(string path)
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            if (!fileName.StartsWith("pms", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var suffix = fileName.Substring(3);
            // "pms" alone and "pms01" count as main company files; "pmsx" does not.
            return suffix.Length == 0 || suffix.All(char.IsDigit);
        }

        private static bool WorkingCopyNeedsRefresh(string sourcePath, string workingPath)
        {
            if (!File.Exists(workingPath))
            {
                return true;
            }

            var sourceInfo = new FileInfo(sourcePath);
            var workingInfo = new FileInfo(workingPath);
            if (sourceInfo.Length != workingInfo.Length)
            {
                return true;
            }

            // The one-second margin stops small timestamp gaps from forcing a copy: if the source
            // is stamped 5.5 s and the copy 5.0 s, 5.5 is not greater than 6.0, so no refresh
            // happens.
            return sourceInfo.LastWriteTimeUtc > workingInfo.LastWriteTimeUtc.AddSeconds(1.0);
        }

        private static string RefreshWorkingCopy(string sourcePath, string preferredWorkingPath)
        {
            var directory = Path.GetDirectoryName(preferredWorkingPath);
            Directory.CreateDirectory(directory);

            var extension = Path.GetExtension(preferredWorkingPath);
            var baseName = Path.GetFileNameWithoutExtension(preferredWorkingPath);
            // The GUID gives a unique temp name, e.g. pmsarai01.tmp-<32 hex>.accdb, so
            // CopyDatabase's CreateNew does not collide with another temp file.
            var tempPath = Path.Combine(directory, baseName + ".tmp-" + Guid.NewGuid().ToString("N") + extension);
            try
            {
                CopyDatabase(sourcePath, tempPath);

                // The copy takes the source's write time, so WorkingCopyNeedsRefresh sees the two
                // files as in step on the next run.
                File.SetLastWriteTimeUtc(tempPath, File.GetLastWriteTimeUtc(sourcePath));
            }
            catch
            {
                // A copy that failed part way is removed, so failed refreshes leave no temp files.
                File.Delete(tempPath);
                throw;
            }

            try
            {
                if (File.Exists(preferredWorkingPath))
                {
                    File.Delete(preferredWorkingPath);
                }

                File.Move(tempPath, preferredWorkingPath);
                return preferredWorkingPath;
            }
            catch
            {
                // If deleting or replacing the working file fails, the temp file is moved to
                // baseName.<source ticks>.ext, with a GUID added if that name exists; if this move
                // also throws, the exception reaches Prepare's catch.
                var versionedPath = Path.Combine(directory, baseName + "." + File.GetLastWriteTimeUtc(sourcePath).Ticks + extension);
                if (File.Exists(versionedPath))
                {
                    versionedPath = Path.Combine(directory, baseName + "." + File.GetLastWriteTimeUtc(sourcePath).Ticks + "." + Guid.NewGuid().ToString("N") + extension);
                }

                File.Move(tempPath, versionedPath);
                return versionedPath;
            }
            finally
            {
                // Once either move has succeeded the temp file is gone; otherwise it is removed here.
                File.Delete(tempPath);
            }
        }

        private static void CopyDatabase(string sourcePath, string targetPath)
        {
            // The source is opened with read, write and delete sharing, so other processes holding
            // the database open are not blocked; the target uses CreateNew and fails if the file
            // exists.
            using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var targetStream = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                sourceStream.CopyTo(targetStream);
            }
        }
    }
}
