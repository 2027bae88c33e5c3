using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using ZallaNix.Customization;
using Autodesk.Revit.Exceptions;

namespace ZallaNix
{
    public class FileVersioning
    {
        private const int CopyMaxAttempts = 3;
        private const int CopyRetryDelayMs = 200;

        /// <summary>
        /// Returns the path of the data file for the running Revit version, or "" when none can be
        /// used. A missing source falls back to any cached copy for this version, without checking
        /// its age or format.
        /// </summary>
        public static string AppDataFilePath(Autodesk.Revit.DB.Document doc, string FileName, string FileExtension, bool bUseCustomizationFolder)
        {
            string sUserAppDataPath = DMUtil.AppDataRTPath();
            string sSharedAppDataPath = DMUtil.LocalAppDataProductPath();
            string currentVersion = doc.Application.VersionNumber;

            // Check the latest customization file exists.
            string customizationFilePath;
            if (bUseCustomizationFolder)
            {
                // The extension is added after Combine, so FileExtension must include the dot.
                customizationFilePath = Path.Combine(UserOptions.CustomizationPath(), FileName) + FileExtension;
            }
            else
            {
                customizationFilePath = DMUtil.InstallFilePath(FileName + FileExtension);
            };
            if (!File.Exists(customizationFilePath))
            {
                // customization file is missing
                //   No Customization file, try to fall back to a cached copy for this Revit version.
                if ((sSharedAppDataPath != null) && (File.Exists(Path.Combine(sSharedAppDataPath, currentVersion, FileName) + FileExtension)))
                {
                    return Path.Combine(sSharedAppDataPath, currentVersion, FileName) + FileExtension;
                }
                else if ((sUserAppDataPath != null) && (File.Exists(Path.Combine(sUserAppDataPath, currentVersion, FileName) + FileExtension)))
                {
                    return Path.Combine(sUserAppDataPath, currentVersion, FileName) + FileExtension;
                }

                // No customization file and no VersionedAppDataFile file either, se we can't do anything
                return "";
            }

            // With no cache roots there is nothing to convert into, so the source is used as it
            // is.
            if ((sSharedAppDataPath == null) && (sUserAppDataPath == null))
            {
                // No VersionedAppDataFile files, so just return the customization file
                return customizationFilePath;
            }

            // Memoize: the newest usable cached file for a given customization file + Revit version
            // is the same on every call, and resolving it is the expensive part. Cache it so repeat
            // commands don't re-probe the cached copies.
            string pathKey = ResolvedPathKey(customizationFilePath, currentVersion);
            // A null key means the source's timestamp could not be read. In that case the memo is
            // skipped and every call resolves again.
            if (pathKey != null)
            {
                // The lock covers only the lookup, so two callers can both miss and each resolve.
                // The later one's result overwrites the earlier.
                lock (_resolvedPathsLock)
                {
                    string cachedPath;
                    if (_resolvedPaths.TryGetValue(pathKey, out cachedPath))
                    {
                        return cachedPath;
                    }
                }
            }

            // This can open and save a Revit document and show message boxes, so it runs outside
            // the lock.
            string resolvedPath = ResolveVersionedFile(doc, sSharedAppDataPath, sUserAppDataPath, currentVersion, customizationFilePath, FileName, FileExtension);

            // Only remember a real path; don't memoize failures so a later conversion fix is picked up.
            if (pathKey != null && resolvedPath != "")
            {
                lock (_resolvedPathsLock)
                {
                    _resolvedPaths[pathKey] = resolvedPath;
                }
            }

            return resolvedPath;
        }

        // Cache key for a resolved path. Includes the customization file's modify time so the cache
        // invalidates itself when a new customization file is installed. Returns null when the file
        // cannot be stat'd (then we skip the cache and resolve normally).
        private static string ResolvedPathKey(string customizationFilePath, string currentVersion)
        {
            try
            {
                // Example key "2024|C:\x\a.rfa|638...". A rewritten source gets new ticks and
                // therefore a new key. Keys compare without regard to case.
                return currentVersion + "|" + customizationFilePath + "|" + File.GetLastWriteTimeUtc(customizationFilePath).Ticks;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the newest usable arch database for the current Revit version.
        /// If the current Revit-version copy is missing or older than the customization template, the
        /// template is converted. Older caches are never trusted just because they are newer on disk.
        /// </summary>
        /// <param name="doc">Revit document (used for the converting document's application).</param>
        /// <param name="sUserAppDataPath">Root of the cache the conversion is written to.</param>
        /// <param name="sSharedAppDataPath">Root of the second cache that is checked, or null.</param>
        /// <param name="currentVersion">Active Revit version number string.</param>
        /// <param name="customizationFilePath">Newest source template in the customization folder.</param>
        /// <param name="FileName">Logical database name without extension.</param>
        /// <param name="FileExtension">Extension including the dot.</param>
        /// <returns>Path of the usable versioned database, or empty string on failure.</returns>
        private static string ResolveVersionedFile(
            Autodesk.Revit.DB.Document doc,
            string sUserAppDataPath,
            string sSharedAppDataPath,
            string currentVersion,
            string customizationFilePath,
            string FileName,
            string FileExtension)
        {
            string userVersionedFilePath = sUserAppDataPath == null ? "" : Path.Combine(sUserAppDataPath, currentVersion, FileName) + FileExtension;
            string sharedVersionedFilePath = sSharedAppDataPath == null ? "" : Path.Combine(sSharedAppDataPath, currentVersion, FileName) + FileExtension;

            // The first root is preferred. It is also the only one that conversion ever writes
            // into.
            if (IsCacheCurrent(userVersionedFilePath, customizationFilePath, currentVersion))
            {
                return userVersionedFilePath;
            }
            if (IsCacheCurrent(sharedVersionedFilePath, customizationFilePath, currentVersion))
            {
                return sharedVersionedFilePath;
            }

            // Without a writable root no conversion is possible, and no stale copy is returned.
            if (sUserAppDataPath == null)
            {
                return "";
            }

            string versionDirectory = Path.Combine(sUserAppDataPath, currentVersion);
            if (!EnsureVersionDirectory(versionDirectory))
            {
                return "";
            }

            // The reason is worked out before conversion, because conversion overwrites the file
            // it inspects.
            string reason = ConvertReason(userVersionedFilePath, sharedVersionedFilePath, currentVersion);
            Stopwatch convertStopwatch = Stopwatch.StartNew();
            string convertedPath = ConvertIntoUserCache(doc, versionDirectory, userVersionedFilePath, sharedVersionedFilePath, currentVersion, customizationFilePath, FileName, FileExtension);
            convertStopwatch.Stop();
            DMAnalytics.TrackContentConverted(
                FileName + FileExtension,
                reason,
                convertStopwatch.ElapsedMilliseconds,
                convertedPath == userVersionedFilePath ? "ok" : "error");
            return convertedPath;
        }

        private static string ConvertReason(string userVersionedFilePath, string sharedVersionedFilePath, string currentVersion)
        {
            string existingPath = "";
            if (!string.IsNullOrEmpty(userVersionedFilePath) && File.Exists(userVersionedFilePath))
            {
                existingPath = userVersionedFilePath;
            }
            else if (!string.IsNullOrEmpty(sharedVersionedFilePath) && File.Exists(sharedVersionedFilePath))
            {
                existingPath = sharedVersionedFilePath;
            }

            if (existingPath == "")
            {
                return "no_cached_copy";
            }
            // An existing copy that is not in the current format is the cause. Otherwise the cache
            // exists but is older than the source.
            if (CachedFormat(existingPath) != currentVersion)
            {
                return "wrong_format";
            }
            return "source_newer";
        }

        /// <summary>
        /// Converts the customization database into the per-Revit-version user cache file.
        /// </summary>
        private static string ConvertIntoUserCache(
            Autodesk.Revit.DB.Document doc,
            string versionDirectory,
            string userVersionedFilePath,
            string sharedVersionedFilePath,
            string currentVersion,
            string customizationFilePath,
            string FileName,
            string FileExtension)
        {
            string displayName = FileName + FileExtension;

            // With an existing cache, the work is done in a "<name>New" staging file. The current
            // cache stays untouched until conversion has worked, so a failure leaves it usable.
            if (File.Exists(userVersionedFilePath))
            {
                bool bExistingLoadable = CachedFormat(userVersionedFilePath) == currentVersion;
                string stagingPath = Path.Combine(versionDirectory, FileName + "New") + FileExtension;

                if (!TryCopy(customizationFilePath, stagingPath, true, "AppDataFilePath:File.Copy", displayName, "update", bExistingLoadable))
                {
                    return FallbackToCachedCopy(userVersionedFilePath, bExistingLoadable);
                }

                if (!ConvertToCurrentVersion(doc, stagingPath, displayName, bExistingLoadable))
                {
                    TryDelete(stagingPath);
                    return FallbackToCachedCopy(userVersionedFilePath, bExistingLoadable);
                }

                // Revit save-backups (name.NNNN.ext) of both files are removed before the copy, so
                // they do not pile up in the version folder.
                DeleteBackups(stagingPath);
                DeleteBackups(userVersionedFilePath);

                if (!TryCopy(stagingPath, userVersionedFilePath, true, "AppDataFilePath:CopyAndDelete", displayName, "copy", bExistingLoadable))
                {
                    return FallbackToCachedCopy(userVersionedFilePath, bExistingLoadable);
                }

                // The staging file is removed only after a successful copy. On failure a staging
                // file may remain and is overwritten next time.
                TryDelete(stagingPath);
                return userVersionedFilePath;
            }

            // No user cache yet for this Revit version.
            bool bSharedLoadable = sharedVersionedFilePath != ""
                && File.Exists(sharedVersionedFilePath)
                && CachedFormat(sharedVersionedFilePath) == currentVersion;

            // Overwrite is false because no user cache exists yet. A file appearing in between
            // makes the copy fail instead of being clobbered.
            if (!TryCopy(
                customizationFilePath,
                userVersionedFilePath,
                false,
                "AppDataFilePath:File.Copy",
                displayName,
                "convert",
                bSharedLoadable))
            {
                // A second cache already in the current format is an acceptable substitute.
                // Otherwise there is no result.
                return bSharedLoadable ? sharedVersionedFilePath : "";
            }

            if (!ConvertToCurrentVersion(doc, userVersionedFilePath, displayName, bSharedLoadable))
            {
                // A half-converted copy is deleted, because it would otherwise pass the existence
                // check on the next run.
                TryDelete(userVersionedFilePath);
                return bSharedLoadable ? sharedVersionedFilePath : "";
            }

            DeleteBackups(userVersionedFilePath);
            return userVersionedFilePath;
        }

        /// <summary>
        /// True when the cache exists, is not older than the customization source, and is stored in
        /// the active Revit's file format (not only the Revit product year).
        /// </summary>
        private static bool IsCacheCurrent(string cacheFilePath, string sourceFilePath, string currentVersion)
        {
            if (string.IsNullOrEmpty(cacheFilePath) || !File.Exists(cacheFilePath))
            {
                return false;
            }

            try
            {
                // A source newer than the cache makes the cache stale, while equal times count as
                // current. A failure reading either time also counts as stale.
                if (System.DateTime.Compare(File.GetLastWriteTime(sourceFilePath), File.GetLastWriteTime(cacheFilePath)) > 0)
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            // Compares the file's stored format with the version number, for example "2024". An
            // unreadable header gives "" and never matches.
            return CachedFormat(cacheFilePath) == currentVersion;
        }

        /// <summary>Returns the build-version string stored in the arch file header, or empty on failure.</summary>
        private static string CachedFormat(string cacheFilePath)
        {
            try
            {
                Autodesk.Revit.DB.BasicFileInfo info = Autodesk.Revit.DB.BasicFileInfo.Extract(cacheFilePath);
                return info.Format;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return "";
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Opens a database file and saves it back out, which converts it to the file format of
        /// the currently running Revit version.
        /// </summary>
        /// <param name="doc">Document - for getting the doc application to open the file.</param>
        /// <param name="filePathToConvert">Path to the database file needing conversion.</param>
        /// <param name="displayName">Database file name shared with the user on failure.</param>
        /// <param name="bHaveCachedCopy">True when an older cached copy exists and a failure is recoverable.</param>
        /// <returns>True if the conversion succeed, false if it failed.</returns>
        private static bool ConvertToCurrentVersion(Autodesk.Revit.DB.Document doc, string filePathToConvert, string displayName, bool bHaveCachedCopy)
        {
            Autodesk.Revit.DB.Document docToOpen = null;

            // Opening another document while this one has an open transaction is refused, so the
            // attempt is skipped and only logged.
            if (doc.IsModifiable)
            {
                // Revit refuses to open a document while another document is being
                // modified, so log it rather than trying the open.
                LogRecursiveLoad(null, filePathToConvert, "transaction_open");
                return false;
            }

            try
            {
                // Opening the file upgrades it in memory, and the Save below writes it back in the
                // current format.
                docToOpen = doc.Application.OpenDocumentFile(filePathToConvert);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException ex)
            {
                LogFileIssue("AppDataFilePath:OpenDocumentFile:Cancelled", ex, filePathToConvert);
                return false;
            }
            catch (Autodesk.Revit.Exceptions.CorruptModelException ex)
            {
                ReportConversionProblem(displayName, "open", ex.Message, bHaveCachedCopy);
                LogFileIssue("AppDataFilePath:OpenDocumentFile:CorruptModel", ex, filePathToConvert);
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InsufficientResourcesException ex)
            {
                ReportConversionProblem(displayName, "open", ex.Message, bHaveCachedCopy);
                LogFileIssue("AppDataFilePath:OpenDocumentFile:InsufficientResources", ex, filePathToConvert);
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                ReportConversionProblem(displayName, "open", ex.Message, bHaveCachedCopy);
                LogFileIssue("AppDataFilePath:OpenDocumentFile", ex, filePathToConvert);
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InternalException ex)
            {
                ReportConversionProblem(displayName, "open", ex.Message, bHaveCachedCopy);
                // This exception is logged as a refused nested load, with the caller's stack,
                // rather than as a file issue.
                LogRecursiveLoad(ex, filePathToConvert, "revit_refused");
                return false;
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // Access problems get the read-only/locked message and an Explorer highlight
                // instead of the generic conversion message.
                ReportAccessDenied(displayName, filePathToConvert);
                LogFileIssue("AppDataFilePath:OpenDocumentFile:UnauthorizedAccess", ex, filePathToConvert);
                return false;
            }
            catch (System.IO.IOException ex)
            {
                ReportConversionProblem(displayName, "open", ex.Message, bHaveCachedCopy);
                LogFileIssue("AppDataFilePath:OpenDocumentFile:IO", ex, filePathToConvert);
                return false;
            }
            catch (Exception ex)
            {
                // Anything else is an unknown problem. Record it for support but keep the message vague.
                CloseQuietly(docToOpen);
                Segment.Model.Properties properties = new Segment.Model.Properties();
                properties["file_name"] = filePathToConvert;
                DMCommand.HandleExceptionMessage("Error converting file " + displayName + ".", "Open File\nUnknown error opening " + displayName, doc.Application, "AppDataFilePath", ex, properties);
                return false;
            }

            if (docToOpen == null)
            {
                // OpenDocumentFile can return null without throwing.
                ReportConversionProblem(displayName, "open", "", bHaveCachedCopy);
                Segment.Model.Properties nullProperties = new Segment.Model.Properties();
                nullProperties["file_name"] = filePathToConvert;
                DMCommand.LogHandledError("AppDataFilePath:newDoc==null", nullProperties);
                return false;
            }

            try
            {
                // Save must come before Close. Closing first would drop the in-memory upgrade and
                // leave the file in its old format.
                docToOpen.Save();
                docToOpen.Close();
                return true;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                // The document is closed without saving, so the file is not left open in Revit.
                CloseQuietly(docToOpen);
                ReportConversionProblem(displayName, "save", ex.Message, bHaveCachedCopy);
                // A read-only file gets its own tracking name, to tell permission failures apart
                // from other save errors.
                LogFileIssue(IsReadOnly(filePathToConvert) ? "AppDataFilePath:newDoc.Save/Close:ReadOnly" : "AppDataFilePath:newDoc.Save/Close", ex, filePathToConvert);
                return false;
            }
            catch (System.UnauthorizedAccessException ex)
            {
                CloseQuietly(docToOpen);
                ReportAccessDenied(displayName, filePathToConvert);
                LogFileIssue("AppDataFilePath:newDoc.Save/Close:UnauthorizedAccess", ex, filePathToConvert);
                return false;
            }
            catch (System.IO.IOException ex)
            {
                CloseQuietly(docToOpen);
                ReportConversionProblem(displayName, "save", ex.Message, bHaveCachedCopy);
                LogFileIssue("AppDataFilePath:newDoc.Save/Close:IO", ex, filePathToConvert);
                return false;
            }
            catch (Exception ex)
            {
                // Anything else is an unknown problem. Record it for support but keep the message vague.
                CloseQuietly(docToOpen);
                Segment.Model.Properties properties = new Segment.Model.Properties();
                properties["file_name"] = filePathToConvert;
                DMCommand.HandleExceptionMessage("Error converting file " + displayName + ".", "Save File\nUnknown error saving " + displayName, doc.Application, "AppDataFilePath", ex, properties);
                return false;
            }
        }

        private static bool EnsureVersionDirectory(string versionDirectory)
        {
            try
            {
                if (!Directory.Exists(versionDirectory))
                {
                    Directory.CreateDirectory(versionDirectory);
                }
            }
            catch (Exception ex)
            {
                LogFileIssue("AppDataFilePath:CreateDirectory", ex, versionDirectory);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies a file, clearing the read-only flag on the destination and retrying a few times
        /// on access and IO errors.
        /// </summary>
        private static bool TryCopy(string sourcePath, string destinationPath, bool bOverwrite, string trackingMessage, string displayName, string sAction, bool bHaveCachedCopy)
        {
            // Makes at most CopyMaxAttempts tries, 200 ms apart, so a lock that goes away within
            // about 0.4 s still succeeds. Unknown exceptions are not retried.
            int iAttempt = 0;

            while (true)
            {
                iAttempt++;
                try
                {
                    // Clears read-only on an existing destination, since overwriting a read-only
                    // target throws.
                    if (bOverwrite) ClearReadOnly(destinationPath);
                    File.Copy(sourcePath, destinationPath, bOverwrite);
                    // Also clears read-only on the new copy, because copying keeps the source's
                    // attributes and a read-only copy would later fail to save.
                    ClearReadOnly(destinationPath);
                    return true;
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    if (iAttempt < CopyMaxAttempts)
                    {
                        Thread.Sleep(CopyRetryDelayMs);
                        continue;
                    }
                    ReportAccessDenied(displayName, destinationPath);
                    LogFileIssue(trackingMessage + ":UnauthorizedAccess", ex, destinationPath);
                    return false;
                }
                catch (System.IO.IOException ex)
                {
                    if (iAttempt < CopyMaxAttempts)
                    {
                        Thread.Sleep(CopyRetryDelayMs);
                        continue;
                    }
                    ReportConversionProblem(displayName, sAction, ex.Message, bHaveCachedCopy);
                    LogFileIssue(trackingMessage + ":IO", ex, destinationPath);
                    return false;
                }
                catch (Exception ex)
                {
                    // Anything else is an unknown problem. Log for support, vague user message.
                    Segment.Model.Properties properties = new Segment.Model.Properties();
                    properties["destination_file_name"] = destinationPath;
                    properties["source_file_name"] = sourcePath;
                    // This overload takes the tracking message rather than an application.
                    DMCommand.HandleExceptionMessage("Error converting file " + displayName + ".", "Copy File\nUnknown error copying " + displayName, trackingMessage, ex, properties);
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes a file, ignoring any failure. Cleanup of a staging/working file should never
        /// block the rest of the work, so failures are logged but otherwise swallowed.
        /// </summary>
        private static void TryDelete(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                LogFileIssue("AppDataFilePath:Delete", ex, filePath);
            }
        }

        private static bool IsReadOnly(string filePath)
        {
            try
            {
                return File.Exists(filePath) && (File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void ClearReadOnly(string filePath)
        {
            try
            {
                // Missing files are skipped. Failures are logged only, and the copy that follows
                // reports the real error.
                if (!File.Exists(filePath)) return;
                FileAttributes attributes = File.GetAttributes(filePath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                }
            }
            catch (Exception ex)
            {
                LogFileIssue("AppDataFilePath:ClearReadOnly", ex, filePath);
            }
        }

        /// <summary>
        /// Closes a document if it is still open, ignoring any failure. Used to release a file
        /// that was opened during a failed conversion without making that cleanup problem
        /// become a second unhandled exception.
        /// </summary>
        private static void CloseQuietly(Autodesk.Revit.DB.Document docToClose)
        {
            if (docToClose == null) return;
            try
            {
                // A document that is already closed is no longer valid, and closing it again would
                // throw.
                if (docToClose.IsValidObject)
                {
                    docToClose.Close(false);
                }
            }
            catch
            {
                // The document is already closed or its application is shutting down.
            }
        }

        private static void LogFileIssue(string trackingMessage, System.Exception ex, string filePath)
        {
            Segment.Model.Properties properties = new Segment.Model.Properties();
            properties["file_name"] = filePath;
            DMCommand.LogHandledException(trackingMessage, ex, properties);
        }

        private static void LogRecursiveLoad(System.Exception ex, string filePath, string reason)
        {
            Segment.Model.Properties properties = new Segment.Model.Properties();
            properties["file_name"] = filePath;
            properties["reason"] = reason;
            properties["caller_stack"] = DMUtil.StackFrames(new System.Diagnostics.StackTrace(1, true).ToString(), 40);
            if (ex != null)
            {
                DMCommand.LogHandledException("AppDataFilePath:OpenDocumentFile:RecursiveLoad", ex, properties);
            }
            else
            {
                DMCommand.LogHandledError("AppDataFilePath:OpenDocumentFile:RecursiveLoad", properties);
            }
        }

        /// <summary>
        /// Used when the converted file is missing or broken. A cached copy in the current
        /// Revit format is still safe to open, but a copy from a different Revit version
        /// is never returned as a substitute.
        /// </summary>
        private static string FallbackToCachedCopy(string versionedFilePath, bool bCachedCopyIsLoadable)
        {
            // Only a copy known to be in the current format is returned. Otherwise "" is returned
            // and the mismatch is logged.
            if (bCachedCopyIsLoadable)
            {
                return versionedFilePath;
            }

            Segment.Model.Properties properties = new Segment.Model.Properties();
            properties["file_name"] = versionedFilePath;
            DMCommand.LogHandledError("AppDataFilePath:CachedCopyWrongVersion", properties);
            return "";
        }

        /// <summary>
        /// Reports a conversion problem. When an older cached copy exists, the user is told a new
        /// version was detected and that the older cached version will be used.
        /// Otherwise the file could not be resolved at all.
        /// </summary>
        private static void ReportConversionProblem(string displayName, string sAction, string sDetail, bool bHaveCachedCopy)
        {
            string message;
            if (bHaveCachedCopy)
            {
                message = "A new version of file " + displayName + " has been detected.\n\n"
                    + "An error occurred when trying to " + sAction + " the file.";
            }
            else
            {
                message = "Error converting file " + displayName + ".";
            }
            // An empty detail, as in the null-document case, adds nothing to the message.
            if (!string.IsNullOrEmpty(sDetail))
            {
                message = message + "\n\n" + sDetail;
            }
            if (bHaveCachedCopy)
            {
                message = message + "\n\nThe older cached version of this file will be used instead.";
            }
            DMUtil.MessageBox(message);
        }

        private static void ReportAccessDenied(string displayName, string filePath)
        {
            DMUtil.MessageBox("A new version of file " + displayName + " has been detected, but the cached copy could not be updated because access was denied.\n\n"
                + "This usually means the file is marked read-only or is locked by another program (such as antivirus or another Revit session).\n\n"
                + "Try closing all Revit sessions and deleting " + filePath + ", then restart Revit.\n\n"
                + "The older cached version will be used for now.");

            // Highlight the file in Explorer.
            try
            {
                // Quotes the path so spaces survive. The "/select," form opens the folder with the
                // file highlighted.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
            }
            catch
            {
                // Explorer support is not guaranteed everywhere. Ignore it.
            }
        }

        private static void DeleteBackups(string fullPath)
        {
            // Example: "C:\c\a.rfa" gives extension "rfa" and folder "C:\c".
            string fileExtension = Path.GetExtension(fullPath).Replace(".", "");
            string filePath = Path.GetDirectoryName(fullPath);
            // Matches names such as "a.0001", the name before the extension with a four-digit
            // suffix. It is unanchored, so the digits may be followed by more text.
            Regex regex = new Regex(".*\\.\\d\\d\\d\\d");
            try
            {
                // Failing to list the folder is logged, and no files are deleted.
                foreach (string file in Directory.GetFiles(filePath, "*." + fileExtension))
                {
                    string fext = Path.GetFileNameWithoutExtension(file);
                    if (regex.IsMatch(fext))
                    {
                        TryDelete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                LogFileIssue("AppDataFilePath:DeleteBackups", ex, fullPath);
            }
        }

        // Memoized resolved arch paths keyed by customization file + Revit version + source mtime.
        private static readonly Dictionary<string, string> _resolvedPaths = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _resolvedPaths, since a Dictionary is not safe for concurrent writes.
        /// </summary>
        private static readonly object _resolvedPathsLock = new object();
    }
}
