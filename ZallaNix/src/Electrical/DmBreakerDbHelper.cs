/*
 * Opens a local breaker database file in the per-user app-data folder and keeps it up to date.
 * Connect, called by the constructor, wraps ConnectImpl. ConnectImpl reuses a healthy open
 * connection, adopts a legacy-named file, downloads the file when it is missing, or, once the
 * stored next-update time has passed, compares local and server versions and replaces the local
 * file while keeping a backup. COM failures during connection are caught and each kind warns the
 * user at most once per process. While IsConnected is true, lazily created table wrappers and Seek
 * shortcuts read through the one shared DBConnection, and Dispose closes it.
 */
using System;
using System.IO;
using System.Linq;
using ZallaNix.Electrical;
using Jet64Lib;

namespace ZallaNix.Electrical
{
    /// <summary>
    /// Each instance owns its own DBConnection. Dispose or CloseBreakerDatabase releases it, and
    /// the next access to DbBreakers builds a fresh, unopened connection.
    /// </summary>
    public class DmBreakerDbHelper : IDisposable
    {


        /// <summary>
        /// When false, ConnectImpl never downloads. A missing file makes it return false silently,
        /// and a newer server version makes it close the open database and return false.
        /// </summary>
        public bool CanDownloadMissingFile { get; set; }
        /// <summary>
        /// Only ConnectImpl sets this to true, on each of its success paths. While it is false, the
        /// table properties return null and the Seek shortcuts return false.
        /// </summary>
        public bool IsConnected { get; set; }
        public DBConnection DbBreakers
        {
            // Creates the connection on first read, so code after CloseBreakerDatabase never sees
            // null here.
            get
            {
                if (_dbBreakers == null) { _dbBreakers = new DBConnection(); }
                return _dbBreakers;
            }
            // Any assignment only clears the cached connection, so the next read builds a new one.
            set
            {
                _dbBreakers = null;
            }


        }

        /// <summary>
        /// The COM HRESULT for "class not registered". Connect compares COMException.ErrorCode with
        /// it to choose the analytics tag and the warning text.
        /// </summary>
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        /// <summary>
        /// These flags are static, so each warning box appears at most once per process across all
        /// helper instances, even when Connect is retried.
        /// </summary>
        private static bool _bWarnedJet64NotRegistered = false;
        private static bool _bWarnedBreakerDbComError = false;
        private DBConnection _dbBreakers = null;
        private string _pathDbBreaker;
        private string _pathAppData;
        // Structure version of the breaker database used by this version of the software
        private static int _structureCode = 22;
        /// <summary>
        /// With the code at 22, the file names become dm_breakers-s22.dm, .txt and .bak, and the
        /// next-update value becomes iNextBreakersUpdate22. ConnectImpl also compares this code
        /// against the iStructureVersion row stored inside the database.
        /// </summary>
        public static int StructureCode { get { return _structureCode; } }
        // Our intermediate database file is named per-structure so each version owns its own file.
        public static string DatabaseFileName { get { return "dm_breakers-s" + _structureCode + ".dm"; } }
        public static string VersionFileName { get { return "dm_breakers-s" + _structureCode + ".txt"; } }
        public static string BackupFileName { get { return "dm_breakers-s" + _structureCode + ".bak"; } }
        // Version info is stored in Registry.  Last update time
        public static string NextUpdateRegValue { get { return "iNextBreakersUpdate" + _structureCode; } }
        /// <summary>
        /// The server URLs append the same per-structure file names, so each structure code
        /// downloads its own files.
        /// </summary>
        public static string DatabaseUrl { get { return "https://files.vendor.example/" + DatabaseFileName; } }
        public static string VersionUrl { get { return "https://files.vendor.example/" + VersionFileName; } }
        // The path at which our intermediate database resides    
        private string PathBreakersDm
        {
            get
            {
                // Resolved once and cached. The full path never changes for the life of the
                // instance.
                if (string.IsNullOrEmpty(_pathDbBreaker)) { _pathDbBreaker = Path.Combine(PathAppData, DatabaseFileName); }
                return _pathDbBreaker;
            }
        }
        private string PathAppData
        {
            get
            {
                // Cached after the first call, so every path derived from it uses the same folder.
                if (string.IsNullOrEmpty(_pathAppData)) { _pathAppData = DMUtil.AppDataRTPath(); }
                return _pathAppData;
            }
        }

        /// <summary>
        /// Connects immediately. Callers read IsConnected afterwards instead of relying on the
        /// constructor succeeding.
        /// </summary>
        public DmBreakerDbHelper(bool downloadMissing = true)
        {
            CanDownloadMissingFile = downloadMissing;
            Connect();

        }
        /// <summary>
        /// Only COMException is handled here. ConnectImpl catches the file and open errors it
        /// expects itself, and any other exception reaches the caller. Calling Connect again
        /// retries the whole sequence.
        /// </summary>
        public bool Connect()
        {

            try
            {
                return ConnectImpl();
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                IsConnected = false;
                // Class-not-registered gets its own message and analytics tag. Every other COM
                // error shares the general message.
                bool notRegistered = (e.ErrorCode == REGDB_E_CLASSNOTREG);
                DMAnalytics.TrackError(true, "ConnectToBreakerDatabase", e,
                    notRegistered ? "Jet64NotRegistered" : "BreakerDatabaseComError");
                if (notRegistered)
                {
                    if (!_bWarnedJet64NotRegistered)
                    {
                        // The flag is set before the box is shown, so later failures stay silent.
                        _bWarnedJet64NotRegistered = true;
                        DMUtil.MessageBox("The breaker database cannot be opened because a ElectroBIM component is not registered on this computer.\n\nBreaker curve and circuit breaker setting information will not be available. Everything else will work normally.\n\nTo fix this error, reinstall ElectroBIM, running the installer as an administrator.");
                    }
                }
                else
                {
                    if (!_bWarnedBreakerDbComError)
                    {
                        _bWarnedBreakerDbComError = true;
                        DMUtil.MessageBox("The breaker database cannot be opened on this computer.\n\nBreaker curve and circuit breaker setting information will not be available. Everything else will work normally.\n\nIf this keeps happening, reinstall ElectroBIM, running the installer as an administrator.");
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Connect to the breakers database
        /// </summary>
        private bool ConnectImpl()
        {
            // Reset first so that every failure return below leaves IsConnected false. Only the
            // success returns set it back to true.
            IsConnected = false;

            // An open connection whose status is OK is reused without touching the file. A bad
            // status closes it, and the code falls through to reopen the file.
            if (DbBreakers.IsOpen())
            {
                if (DbBreakers.StatusIsOk())
                {
                    IsConnected = true;
                    return true;
                }
                else
                {
                    DbBreakers.Close();
                }
            }
            // A database file of the legacy name can exist on upgrade; adopt it when its internal header reports our structure.
            if (!File.Exists(PathBreakersDm))
            {
                // AdoptLegacyDatabase checks for the target file itself. The second File.Exists
                // below then decides whether a download is needed.
                AdoptLegacyDatabase(PathAppData);
            }
            // Is our intermediate database installed?
            if (!File.Exists(PathBreakersDm))
            {
                // Not installed.
                if (CanDownloadMissingFile)
                {
                    // Download it from the server
                    string sTmpFile = DMUtil.DownloadFile(DatabaseUrl, "Error downloading breaker database.\nBreaker curve commands cannot be run.");
                    // An empty result path is treated as a failed download. DownloadFile was given
                    // the error text, so no further message is shown here.
                    if (sTmpFile == "")
                    {
                        CloseBreakerDatabase();
                        return false;
                    }
                    // No overwrite is needed because the target was just found to be absent. The
                    // temporary copy is deleted once it has been copied into place.
                    System.IO.File.Copy(sTmpFile, PathBreakersDm);
                    DMUtil.GrantFullControl(PathBreakersDm);
                    // Delete downloaded file from user's %TEMP% directory
                    System.IO.File.Delete(sTmpFile);
                    // Update our info about database updates
                    DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                    if (OpenBreakerDatabase())
                    {
                        // A downloaded file whose stored structure differs from the code is closed
                        // and deleted, so the next Connect downloads again rather than reusing it.
                        if (ReadStructureVersion(DbBreakers) != _structureCode)
                        {
                            CloseBreakerDatabase();
                            System.IO.File.Delete(PathBreakersDm);
                            DMUtil.MessageBox("Breaker database version error.\nBreaker curve commands cannot be run.");
                            return false;
                        }
                        IsConnected = true;
                        return true;
                    }
                    CloseBreakerDatabase();
                    return false;
                }
                else
                {
                    // With downloads disabled and no local file, the method fails without showing
                    // any message.
                    return false;
                }
            }
            else // The database is already installed
            {
                // OpenBreakerDatabase has already reported the error. CloseBreakerDatabase
                // discards the connection object so the next attempt starts fresh.
                if (!OpenBreakerDatabase())
                {
                    CloseBreakerDatabase();
                    return false;
                }
                // Check to see if it is time to look for an update only every 24 hour.
                // Retrieve time previously stored in Registry.
                long lCheckUpdateTime = DMUtil.RegGetLong(NextUpdateRegValue);
                // The stored value is a UTC tick count. After a successful check it is set to now
                // plus one day, so for example a check at noon suppresses further checks until
                // noon the next day.
                if (lCheckUpdateTime < DateTime.UtcNow.ToUniversalTime().Ticks)
                {
                    // Time to check for an updated breaker database
                    // Get structure and database versions
                    tblInts infoVersion = new tblInts(DbBreakers);
                    int iStructureVersionLocal = 0;
                    // A missing row leaves the version at 0, so any positive version on the server
                    // counts as newer.
                    if (infoVersion.Seek("iStructureVersion"))
                    {
                        iStructureVersionLocal = infoVersion.iValue;
                    }
                    int iDataVersionLocal = 0;
                    if (infoVersion.Seek("iDataVersion"))
                    {
                        iDataVersionLocal = infoVersion.iValue;
                    }
                    // Download version info from the server
                    string sVersionFile = DMUtil.DownloadFile(VersionUrl);
                    // If the version file cannot be downloaded, the local database is still used
                    // and the next check is pushed out a day.
                    if (sVersionFile == "")
                    {
                        // Could not download version info from server; try again in 24 hours
                        DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                        IsConnected = true;
                        return true;
                    }
                    // The version file holds the structure version on its first line and the data
                    // version on its second, each parsed with atoi.
                    StreamReader sr = File.OpenText(sVersionFile);
                    int iStructureVersionOnServer = DMUtil.atoi(sr.ReadLine());
                    int iDataVersionOnServer = DMUtil.atoi(sr.ReadLine());
                    sr.Close();
                    // Delete temporary text file containing server versions
                    System.IO.File.Delete(sVersionFile);
                    // Use local database if its structure version is equal to the structure version for this version of the software
                    if (iStructureVersionOnServer == _structureCode)
                    {
                        // An update is needed when either server version is greater. For example,
                        // local 22/5 against server 22/6 triggers a download, while 22/6 against
                        // 22/6 does not. Because the server structure equals the code here, a
                        // greater structure means the local file is older.
                        if ((iStructureVersionOnServer > iStructureVersionLocal) || (iDataVersionOnServer > iDataVersionLocal))
                        {
                            if (CanDownloadMissingFile)
                            {
                                // Either the structure version or data version of the breaker database on the server is newer than the local version, update our local version.
                                string sTmpFile = DMUtil.DownloadFile(DatabaseUrl);
                                // If the download fails, a local file that matches the structure
                                // is kept. Otherwise the user is told, the update help page is
                                // opened, and the next-update time is set to now so the next
                                // Connect tries again at once.
                                if (sTmpFile == "")
                                {
                                    if (iStructureVersionLocal == _structureCode) // Local database file matches our structure
                                    {
                                        DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                                        IsConnected = true;
                                        return true;
                                    }
                                    DMUtil.MessageBox("Error downloading breaker database.\nBreaker curve commands cannot be run.");
                                    DMUtil.Browse("https://www.vendor.example/help/electrobim/installation/update/");
                                    CloseBreakerDatabase();
                                    DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.ToUniversalTime().Ticks);
                                    return false;
                                }
                                // The open file is closed before it is overwritten. The backup is
                                // copied with overwrite, so BackupFileName always holds only the
                                // most recent replaced file.
                                DbBreakers.Close();
                                string sBakFile = Path.Combine(PathAppData, BackupFileName);
                                try
                                {
                                    System.IO.File.Copy(PathBreakersDm, sBakFile, overwrite: true);
                                    DMUtil.GrantFullControl(sBakFile);
                                    System.IO.File.Copy(sTmpFile, PathBreakersDm, overwrite: true);
                                    DMUtil.GrantFullControl(PathBreakersDm);
                                    System.IO.File.Delete(sTmpFile);
                                }
                                catch (Exception ex)
                                {
                                    // A copy failure stores "now" as the next-update time, so the
                                    // very next Connect repeats the update attempt.
                                    DMCommand.HandleExceptionMessage("Error updating breaker database.\nBreaker curve commands cannot be run.", "ConnectToBreakerDatabase", "ConnectToBreakerDatabase", ex);
                                    CloseBreakerDatabase();
                                    DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.ToUniversalTime().Ticks);
                                    return false;
                                }
                                // If the replaced file reopens, the next check is a day away. If
                                // it fails to open, the stored time is now, so the next Connect
                                // retries.
                                if (OpenBreakerDatabase())
                                {
                                    DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                                    IsConnected = true;
                                    return true;
                                }
                                CloseBreakerDatabase();
                                DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.ToUniversalTime().Ticks);
                                return false;
                            }
                            else
                            {
                                // With downloads disabled, a newer server version makes this call
                                // close the database and report failure rather than use the older
                                // local file.
                                DbBreakers.Close();
                                return false;
                            }
                        }
                        else
                        {
                            // Local version is good, still use it
                            DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                            // The local file is current. Only the next-update time moves forward a
                            // day.
                            IsConnected = true;
                            return true;
                        }
                    }
                    else // structure version error
                    {
                        // We should never see this anymore (databases name space by structure number).
                        if (iStructureVersionLocal == _structureCode) // Local database file matches our structure
                        {
                            // When the server reports another structure, a local file that still
                            // matches the code stays usable. Otherwise the error path below waits
                            // one hour, not a day, before checking again.
                            DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                            IsConnected = true;
                            return true;
                        }
                        DMUtil.MessageBox("Breaker database version error.\nUpgrade to the latest version of ElectroBIM.");
                        DMUtil.Browse("https://www.vendor.example/help/electrobim/installation/update/");
                        CloseBreakerDatabase();
                        DMUtil.RegPut(NextUpdateRegValue, DateTime.UtcNow.AddHours(1).ToUniversalTime().Ticks);
                        return false;
                    }
                }
                else
                {
                    // No need to look for an updated database yet
                    IsConnected = true;
                    return true;
                }
            }
        }
        public void CloseBreakerDatabase()
        {
            // Repeated calls do nothing once the field is null. Clearing the field makes
            // DbBreakers build a new connection on its next access.
            if (_dbBreakers == null)
            {
                return;
            }
            if (_dbBreakers.IsOpen())
            {
                _dbBreakers.Close();
            }
            _dbBreakers = null;
        }

        /// OpenBreakerDatabase
        private bool OpenBreakerDatabase()
        {
            string sRet;
            try
            {
                // An exception from Open is reported through HandleExceptionMessage and counts as
                // failure.
                sRet = DbBreakers.Open(PathBreakersDm, false, true);
            }
            catch (Exception ex)
            {
                DMCommand.HandleExceptionMessage("Error opening breaker database.\nBreaker curve commands cannot be run.", "OpenBreakerDatabase", "OpenBreakerDatabase", ex);
                return false;
            }
            // An empty result or "*REPAIR*" is treated as a corrupt file. The user is told, and
            // the caller is left to close the connection.
            if ((sRet == "") || (sRet == "*REPAIR*"))
            {
                DMUtil.MessageBox("Breaker database is corrupt.\nBreaker curve commands cannot be run.");
                return false;
            }
            return true;

        }

        // Reads the structure version stored in the database file itself.
        // Returns 0 when the version row cannot be read.
        public static int ReadStructureVersion(DBConnection db)
        {
            // Reads the "iStructureVersion" row from the ints table. It is used both to check a
            // freshly downloaded file and to probe a legacy file.
            tblInts infoVersion = new tblInts(db);
            return infoVersion.Seek("iStructureVersion") ? infoVersion.iValue : 0;
        }

        // The breaker database used to be named dm_breakers.dm. Now that the file name is
        // per-structure, adopt that legacy database when its internal structure version is ours and the new
        // file is absent. Do nothing otherwise; ConnectImpl then downloads the current structure's database.
        private const string LegacyDatabaseFileName = "dm_breakers.dm";
        /// <summary>
        /// Static and given an explicit folder, so it uses its own probe connection and never
        /// touches the shared DbBreakers. The legacy file is copied, never moved, so it stays in
        /// place.
        /// </summary>
        public static void AdoptLegacyDatabase(string sAppDataPath)
        {
            string sLegacyPath = Path.Combine(sAppDataPath, LegacyDatabaseFileName);
            string sTargetPath = Path.Combine(sAppDataPath, DatabaseFileName);
            if (File.Exists(sTargetPath)) { return; }
            if (!File.Exists(sLegacyPath)) { return; }
            try
            {
                int iStructureVersion;
                DBConnection dbProbe = new DBConnection();
                try
                {
                    string sOpen = dbProbe.Open(sLegacyPath, false, true);
                    // A file that opens as empty or "*REPAIR*" counts as version 0 and so is never
                    // adopted. The finally block closes the probe before any copy happens.
                    iStructureVersion = (sOpen == "" || sOpen == "*REPAIR*") ? 0 : ReadStructureVersion(dbProbe);
                }
                finally { if (dbProbe.IsOpen()) { dbProbe.Close(); } }
                // Only a file whose internal version equals the current code is adopted. Any other
                // version is left for ConnectImpl to replace with a download.
                if (iStructureVersion != _structureCode) { return; }
                File.Copy(sLegacyPath, sTargetPath);
                DMUtil.GrantFullControl(sTargetPath);
            }
            catch (Exception exAdopt)
            {
                DMAnalytics.TrackError(true, "AdoptLegacyBreakerDatabase", exAdopt);
                // Any partly written target is removed so that ConnectImpl downloads rather than
                // opening it. A failure to delete is ignored.
                try { if (File.Exists(sTargetPath)) { File.Delete(sTargetPath); } } catch (Exception) { }
            }
        }


        public void Dispose()
        {
            // The cached table wrappers are not cleared here.
            CloseBreakerDatabase();
        }
        #region Access tables

        public tblBreakerInst InfoBreakerInst
        {
            get
            {
                // Each table wrapper is created on first read, and only while connected. Until
                // then the property returns null. Once created, the wrapper is cached and stays
                // bound to the DbBreakers instance current at that moment.
                if ((_infoBreakerInst == null) && IsConnected) { _infoBreakerInst = new tblBreakerInst(DbBreakers); }
                return _infoBreakerInst;
            }
        }
        public tblLTDelay InfoLTDelay
        {
            get
            {
                if ((_infoLTDelay == null) && IsConnected) { _infoLTDelay = new tblLTDelay(DbBreakers); }
                return _infoLTDelay;
            }
        }
        public tblSTPickup InfoSTPickup
        {
            get
            {
                if ((_infoSTPickup == null) && IsConnected) { _infoSTPickup = new tblSTPickup(DbBreakers); }
                return _infoSTPickup;
            }
        }
        public tblIxTOn InfoIxTOn
        {
            get
            {
                if ((_infoIxTOn == null) && IsConnected) { _infoIxTOn = new tblIxTOn(DbBreakers); }
                return _infoIxTOn;
            }
        }
        public tblIxTGroup InfoIxTGroup
        {
            get
            {
                if ((_infoIxTGroup == null) && IsConnected) { _infoIxTGroup = new tblIxTGroup(DbBreakers); }
                return _infoIxTGroup;
            }
        }
        public tblSTDelay InfoSTDelay
        {
            get
            {
                if ((_infoSTDelay == null) && IsConnected) { _infoSTDelay = new tblSTDelay(DbBreakers); }
                return _infoSTDelay;
            }
        }
        public tblBreakerLeaf InfoBreakerLeaf
        {
            get
            {
                if ((_infoBreakerLeaf == null) && IsConnected) { _infoBreakerLeaf = new tblBreakerLeaf(DbBreakers); }
                return _infoBreakerLeaf;
            }
        }
        public tblBreakerGroup InfoBreakerGroup
        {
            get
            {
                if ((_infoBreakerGroup == null) && IsConnected) { _infoBreakerGroup = new tblBreakerGroup(DbBreakers); }
                return _infoBreakerGroup;
            }
        }

        // Shortcut methods
        public bool SeekBreakerInst(int ixBreakerInst)
        {
            // The Seek shortcuts return false while disconnected. After a true result, the
            // matching Info property is positioned on the requested row, and its fields are read
            // from there.
            if (IsConnected && (InfoBreakerInst != null)) { return InfoBreakerInst.Seek(ixBreakerInst); }
            return false;
        }
        public bool SeekLTDelay(int ixLTDelay)
        {
            if (IsConnected && (InfoLTDelay != null)) { return InfoLTDelay.Seek(ixLTDelay); }
            return false;
        }
        public bool SeekSTPickup(int ixSTPickup)
        {
            if (IsConnected && (InfoSTPickup != null)) { return InfoSTPickup.Seek(ixSTPickup); }
            return false;
        }
        public bool SeekIxTOn(int ixIxTOn)
        {
            if (IsConnected && (InfoIxTOn != null)) { return InfoIxTOn.Seek(ixIxTOn); }
            return false;
        }
        public bool SeekIxTGroup(int ixIxTGroup)
        {
            if (IsConnected && (InfoIxTGroup != null)) { return InfoIxTGroup.Seek(ixIxTGroup); }
            return false;
        }
        public bool SeekSTDelay(int ixSTDelay)
        {
            if (IsConnected && (InfoSTDelay != null)) { return InfoSTDelay.Seek(ixSTDelay); }
            return false;
        }
        public bool SeekBreakerLeaf(int ixBreakerLeaf)
        {
            if (IsConnected && (InfoBreakerLeaf != null)) { return InfoBreakerLeaf.Seek(ixBreakerLeaf); }
            return false;
        }
        public int IxTGroupFromLeaf(int ixBreakerLeaf)
        {
            // Follows the chain from leaf to its ixBreakerBase to the adjustable row. The result
            // is 0 for a non-positive leaf, a leaf that is not found, or a base with no adjustable
            // row.
            if (SeekAdjustableFromLeaf(ixBreakerLeaf))
            {
                return _infoBreakerAdjustable.ixIxTGroup;
            }
            return 0;

        }
        public bool STPickupIsAmpsFromLeaf(int ixBreakerLeaf)
        {
            // No IsConnected check is needed before creating the group table, because
            // SeekAdjustableFromLeaf fails first when disconnected.
            if (!SeekAdjustableFromLeaf(ixBreakerLeaf)) return false;
            if (_infoSTPickupGroup == null) _infoSTPickupGroup = new tblSTPickupGroup(DbBreakers);
            // True only when the adjustable row's ST pickup group exists and its type is 3. For
            // example, type 3 gives true, while list type 1 or 11 gives false.
            return _infoSTPickupGroup.Seek(_infoBreakerAdjustable.ixSTPickupGroup)
                && BreakerSettingTypes.STPickupRangeIsAmps(_infoSTPickupGroup.iSTPickupType);
        }
        private bool SeekAdjustableFromLeaf(int ixBreakerLeaf)
        {
            // A leaf index of 0 or less means no breaker curve and fails without any lookup. On
            // success, both InfoBreakerLeaf and _infoBreakerAdjustable stay positioned for the
            // caller to read.
            if (ixBreakerLeaf <= 0 || !SeekBreakerLeaf(ixBreakerLeaf)) return false;
            if (_infoBreakerAdjustable == null) _infoBreakerAdjustable = new tblBreakerAdjustable(DbBreakers);
            // The adjustable row is found by the leaf's ixBreakerBase, not by the leaf index
            // itself.
            return _infoBreakerAdjustable.Seek_ixBreakerBase(InfoBreakerLeaf.ixBreakerBase);
        }

        public bool SeekBreakerGroup(int ixBreakerGroup)
        {
            if (IsConnected && (InfoBreakerGroup != null)) { return InfoBreakerGroup.Seek(ixBreakerGroup); }
            return false;
        }
        #endregion

        #region Private tables

        public tblBreakerInst _infoBreakerInst;
        tblBreakerLeaf _infoBreakerLeaf;
        tblBreakerGroup _infoBreakerGroup;
        tblLTDelay _infoLTDelay;
        tblSTPickup _infoSTPickup;
        tblIxTOn _infoIxTOn;
        tblIxTGroup _infoIxTGroup;
        /// <summary>
        /// These two tables have no public accessors. Only the leaf-based helpers create them, on
        /// first use.
        /// </summary>
        tblBreakerAdjustable _infoBreakerAdjustable;
        tblSTPickupGroup _infoSTPickupGroup;
        tblSTDelay _infoSTDelay;
        #endregion
    }

}
