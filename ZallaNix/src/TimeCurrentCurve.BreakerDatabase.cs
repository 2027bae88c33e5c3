/*
 * Trims time-current curve point lists at a fault current, turns them into Revit line segments,
 * looks up breaker trip rows, and keeps a local breaker database file connected and current.
 * CutAtFault shortens or extends an X-ordered point list, and AddLines or
 * AdjustablePointListToCurveList append the resulting segments to a shared curve list.
 * ConnectToBreakerDatabase must succeed before any query on dbBreakers. It creates the connection
 * object once, downloads the file when it is absent, uses a registry timestamp to decide when to
 * compare local and server versions, and swaps in a newer download after backing up the current
 * file. A failed download, open or version check sets breakerDbUpdateFailed, so later calls in the
 * session return false at once. UpdateBreakerDatabase runs the download-and-replace path without
 * an instance, and GetFilledRegionId picks or creates a gray solid filled region type for each
 * curve number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Jet64Lib;


using ZallaNix.Electrical;


namespace ZallaNix
{
    public partial class TimeCurrentCurve : IDisposable
    {
        // Cut connected linestyle list at fault current
        static private List<XYZ> CutAtFault(
            List<XYZ> pList,
            double dFault,
            double dMinCurrent)
        {            
            // X is current and Y is time, and the list must hold at least one point ordered by
            // rising X. The caller's list is changed in place in the second and third cases. The
            // three cases are: fault left of the curve, right of it, or inside its current range.
            if (dFault < pList.First().X)
            {
                if ( dFault < dMinCurrent)
                    return pList; // Return minimum if fault below it so that curve is horizontal low
                
                // Otherwise the curve collapses to one point. For example, first point (100, 50)
                // with fault 80 gives [(80, 50)], which AddLines draws nothing for.
                List<XYZ> pReturnList = new List<XYZ>();
                pReturnList.Add(new XYZ(dFault, pList.First().Y, 0));
                return pReturnList;
            }
            else if ( dFault > pList.Last().X)
            {
                pList.Reverse();                // Easier to work with right lists than left, so do the reverse trick
                // Needs at least two points. After the reverse, index 0 is the rightmost point,
                // and if it shares X with the next point the last segment is vertical. The curve
                // then gets a horizontal run to the fault at that time, e.g. ...(500,2),(500,0.1)
                // with fault 800 ends ...(500,0.1),(800,0.1).
                if (DMUtil.EqualX(pList.ElementAt(0),pList.ElementAt(1)))
                {
                    pList.Insert(0, new XYZ(dFault, pList.First().Y, 0));
                    pList.Reverse();
                    return pList;
                }
                // For a sloped last segment, the point where it meets the vertical from time 10.0
                // to dMaxTime at the fault current replaces the rightmost point. When
                // DMUtil.Inters reports no intersection, the list comes back unchanged.
                if (DMUtil.Inters(pList.ElementAt(0), pList.ElementAt(1), new XYZ(dFault, 10.0, 0), new XYZ(dFault, dMaxTime, 0), out XYZ pt))
                {
                    pList.Insert(0, pt);    // Cut this segment right though middle and use as next beginning
                    pList.RemoveAt(1);      // Remove upper part
                }

                pList.Reverse();        // Restore right/left order
                return pList;
            }
            else
            {
                // The fault lies within [first X, last X]. Points are pushed to the front of
                // pReturnList, so it grows in reverse and is flipped at the end.
                List<XYZ> pReturnList = new List<XYZ>();
                while (pList.Count > 1)
                {
                    // The segment from the first point to the next one spans the fault, so the
                    // code keeps the first point, adds the cut where the segment meets the
                    // vertical at the fault current, and clears the source to stop the loop. The
                    // curve beyond the fault is dropped. E.g. (100,50),(200,5),(400,1) with fault
                    // 300 keeps (100,50),(200,5) plus the cut on the (200,5)-(400,1) segment.
                    if ( dFault <= pList.ElementAt(1).X)
                    {
                        pReturnList.Insert(0, pList.First());   // Add to end of return list                        
                        if (DMUtil.Inters(pList.ElementAt(0), pList.ElementAt(1), new XYZ(dFault, 10.0, 0), new XYZ(dFault, dMaxTime, 0), out XYZ pt))
                            pReturnList.Insert(0, pt);
                        pList.Clear();
                    }
                    else
                    {
                        pReturnList.Insert(0, pList.First());
                        // The segment lies wholly left of the fault, so its start is kept and the
                        // walk moves on.
                        pList.RemoveAt(0);                        
                    }                    
                }
                // With a single-point list whose X equals the fault, the loop never runs and the
                // result is empty.
                pReturnList.Reverse();
                return pReturnList;
            }
        }

        /// <summary>
        /// Appends one bound line per consecutive pair in pList to curveList; lists with fewer than
        /// two points add nothing.
        /// </summary>
        static private void AddLines(
            List<XYZ> pList,
            ref IList<Curve> curveList)
        {
            if (pList.Count < 2)
                return;

            XYZ pLast = pList.ElementAt(0);
            bool bFirstTime = true;
            bool bLastFailed = false;

            foreach (XYZ p in pList)
            {
                if (bFirstTime)
                {
                    bFirstTime = false;
                    continue;
                }
                // Line.CreateBound throws ArgumentsInconsistentException when the two points are
                // closer than Revit's shortest curve length. pLast is then left unchanged, so the
                // too-close point is skipped and the next segment starts from the last accepted
                // point.
                try
                {
                    curveList.Add(Line.CreateBound(pLast, p));
                    pLast = p;
                    bLastFailed = false;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
                {
                    bLastFailed = true;
                }
            }

            // Only a failure on the final point needs repair; otherwise the drawn curve would stop
            // short of the list's end point.
            if (bLastFailed)
            {
                //Fault current exactly on a corner
                XYZ pt = pList.Last();
                bool bAdded = false;
                // Walks back: each pass drops the last curve and tries to join that curve's start
                // straight to the final point. E.g. curves A-B and B-C with final point D too
                // close to C become A-B and B-D; if B-D is also too short, A-D is tried next.
                // Stops on the first success or when curveList is empty, which can also remove
                // curves that were in the list before this call.
                while (!bAdded && (curveList.Count > 0))
                {
                    XYZ pLastCurveEnd = curveList.Last().GetEndPoint(0);   // Regenerate point objects
                    curveList.RemoveAt(curveList.Count - 1);                // Just remove last curve
                    try
                    {
                        curveList.Add(Line.CreateBound(pLastCurveEnd, pt));
                        bAdded = true;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException)
                    {                        
                    }
                }
            }
        }

        // This uses the adjustable point list to create a curve list defining a line style as differences between vertical lines        
        static private void AdjustablePointListToCurveList(
            List<XYZ> pList,
            ref IList<Curve> curveList,
            double tolerance)
        {            
            // Delegates entirely to AddLines, so the skipping of too-close points and the corner
            // repair described there apply here.
            AddLines(pList, ref curveList);            
        }

        /// <summary>
        /// Returns true when any tblBreakerTrip row for the breaker base covers iTrip amps and, if
        /// it has voltage limits, iVoltage; rows with both voltage limits NULL match every voltage.
        /// An ixBreakerTripToCheck of 0 accepts any row; otherwise only that trip id counts.
        /// </summary>
        public bool ixBreakerTrip_fromBreakerBase(int ixBreakerBase, int ixBreakerTripToCheck, int iTrip, int iVoltage, out int ixBreakerTripReturn)
        {
            // Have to use query because could be either SCG or TCC type            
            ixBreakerTripReturn = 0;

            object obj;
            // The integers are written straight into the SQL text, and rows come back ordered by
            // iMinAmps.
            if (!dbBreakers.SQL("select ixBreakerTrip, iMinAmps, iMaxAmps, bChoices from tblBreakerTrip where ixBreakerBase = " + ixBreakerBase.ToString() + " and iMinAmps <= " + iTrip.ToString() + " and iMaxAmps >= " + iTrip.ToString() + " and ((iVoltageMin is NULL and iVoltageMax is NULL) or (iVoltageMin <= " + iVoltage.ToString() + " and iVoltageMax >= " + iVoltage.ToString() + ")) order by iMinAmps", out obj))
                return false;
            // The result is a flat array: each row starts with a "*NewRecord*" marker, and the
            // selected columns follow at offsets 2, 4, 6 and 8 in select-list order.
            Object[] records = obj as object[];
            if (obj == null)
                return false;
            bool bFound = false;
            for (int iRecord = 0; iRecord < records.Length; iRecord++)
            {
                if (records[iRecord].ToString() != "*NewRecord*")
                    continue;

                int ixBreakerTrip = (int)records[iRecord + 2];
                int iMinAmps = (int)records[iRecord + 4];
                int iMaxAmps = (int)records[iRecord + 6];
                bool bChoices = (bool)records[iRecord + 8];
                // A fixed-rating row, or one without choices, qualifies directly.
                if (iMinAmps == iMaxAmps || !bChoices)  // Single option
                {
                    if (ixBreakerTripToCheck == 0 || ixBreakerTripToCheck == ixBreakerTrip)
                    {
                        ixBreakerTripReturn = ixBreakerTrip;
                        bFound = true;
                    }
                    continue;
                }
                // Choices, so find closest
                if (!dbBreakers.SQL("select ixBreakerTripChoice from tblBreakerTripChoice where iAmps = " + iTrip.ToString() + " and ixBreakerTrip = " + ixBreakerTrip.ToString(), out obj))
                    continue;
                // A row with a rating range and choices qualifies only when the choice query for
                // the exact iTrip amps succeeds.
                if (ixBreakerTripToCheck == 0 || ixBreakerTripToCheck == ixBreakerTrip)
                {
                    ixBreakerTripReturn = ixBreakerTrip;
                    bFound = true;
                }
                continue;
            }
            // Matching continues through every row, so the returned id is the last qualifying row
            // in iMinAmps order. E.g. rows with minimums 15 and 100 that both cover 100 A return
            // the second row's id.
            return bFound;
        }

        /// <summary>
        /// A positive dCurrent is a multiple of the iAmps rating, and a non-positive one is an
        /// absolute current stored negated; both are scaled by dVoltageMultiplier. E.g. 10 with 100
        /// A and 1.0 gives 1000, while -500 gives 500 whatever iAmps is.
        /// </summary>
        static private double GetCurrent(double dCurrent, int iAmps, double dVoltageMultiplier)
        {
            if ( dCurrent > 0.0)
                return dCurrent * iAmps * dVoltageMultiplier;
            
            return -dCurrent * dVoltageMultiplier;
        }

        /// <summary>
        /// Turns the two-character sequence backslash-n in stored text into a real line break;
        /// other escapes are left alone.
        /// </summary>
        static private string AddNewLines(string s)
        {
            return s.Replace("\\n", "\n");
        }

        public bool ConnectToBreakerDatabase()
        {
            // Database update failure is sticky across the session — once a download
            // or structure-version check fails, leave breaker curve commands disabled
            // for the rest of the session instead of re-prompting on every command.
            if (breakerDbUpdateFailed)
                return false;

            // Open the breaker database, reusing a single connection instance.
            if (dbBreakers == null)
            {
                // The connection object is created once from its COM class id and kept in
                // dbBreakers. If creation fails, no failure flag is set, so the next call tries
                // again.
                try
                {
                    dbBreakers = (DBConnection)Activator.CreateInstance(
                        Type.GetTypeFromCLSID(new Guid("4D6FDF05-A48B-43B0-B640-64B299548BC4"))
                    );
                }
                catch (System.Exception)
                {
                    return false;
                }
            }

            // If it's already open and healthy, use it
            if (dbBreakers.IsOpen())
            {
                // An open connection with a bad status is closed and reopened below rather than
                // discarded, so the same object is reused.
                if (dbBreakers.StatusIsOk())
                    return true;

                dbBreakers.Close();
            }

            // Paths
            string appdataDmfolder = DMUtil.AppDataRTPath();
            // The local path lies under the folder from DMUtil.AppDataRTPath. Legacy adoption runs
            // before the existence test below, so an adopted file is not downloaded again.
            string appdataDbfile = System.IO.Path.Combine(appdataDmfolder, DmBreakerDbHelper.DatabaseFileName);
            // One-time migration: if the breaker database is still sitting at the
            // legacy path, adopt it before doing anything else.
            if (!System.IO.File.Exists(appdataDbfile))
                DmBreakerDbHelper.AdoptLegacyDatabase(appdataDmfolder);

            string databaseUrl = DmBreakerDbHelper.DatabaseUrl;
            string versionUrl = DmBreakerDbHelper.VersionUrl;
            string regValue = DmBreakerDbHelper.NextUpdateRegValue;

            if (!System.IO.File.Exists(appdataDbfile))
            {// Doesn't exist locally
                string s = DMUtil.DownloadFile(databaseUrl, "Error downloading breaker database.\nBreaker curve commands cannot be run.");
                if (s == "")
                {
                    CloseBreakerDatabase();
                    breakerDbUpdateFailed = true;
                    return false;
                }
                System.IO.File.Copy(s, appdataDbfile);
                DMUtil.GrantFullControl(appdataDbfile);
                System.IO.File.Delete(s);
                // After a fresh download, the next version check is scheduled one day out, stored
                // as UTC ticks in the registry.
                DMUtil.RegPut(regValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                if (!OpenBreakerDatabase())
                {
                    CloseBreakerDatabase();
                    breakerDbUpdateFailed = true;
                    return false;
                }
                // Verify the structure version of the downloaded database
                int iDbStructVer = DmBreakerDbHelper.ReadStructureVersion(dbBreakers);
                // structureCode is the database structure the program understands. A downloaded
                // file with any other value is deleted, so a later session downloads again.
                if ( iDbStructVer != structureCode )
                {
                    CloseBreakerDatabase();
                    System.IO.File.Delete(appdataDbfile);   // Throw away                                   
                    DMUtil.MessageBox("Breaker database version error.\nBreaker curve commands cannot be run.");
                    breakerDbUpdateFailed = true;
                    return false;
                }
                return true;
            }

            // An existing local file is opened before the update check, so the current database
            // stays usable whenever the check is skipped or the server cannot be reached.
            if (!OpenBreakerDatabase())
            {
                CloseBreakerDatabase();
                breakerDbUpdateFailed = true;
                return false;
            }

            // Time to update?
            long nextTime = DMUtil.RegGetLong(regValue);
            // A zero registry value is treated as due, as is any time already passed.
            if (nextTime == 0 || nextTime < DateTime.UtcNow.ToUniversalTime().Ticks)
            {
                // Local versions default to 0 when tblInts has no matching key, so any positive
                // server version counts as newer.
                tblInts table = new tblInts(dbBreakers);
                int iStructVersion = 0;
                if (table.Seek("iStructureVersion"))
                    iStructVersion = table.iValue;
                int iDataVersion = 0;
                if (table.Seek("iDataVersion"))
                    iDataVersion = table.iValue;

                // The version file holds two lines: structure version, then data version. If it
                // cannot be fetched, the open local database is kept and the check waits a day.
                string versionFilename = DMUtil.DownloadFile(versionUrl);
                if (versionFilename == "")
                {
                    DMUtil.RegPut(regValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                    return true;
                }
                System.IO.StreamReader file = System.IO.File.OpenText(versionFilename);
                int iServerStructVersion = DMUtil.atoi(file.ReadLine());
                int iServerDataVersion = DMUtil.atoi(file.ReadLine());
                file.Close();
                System.IO.File.Delete(versionFilename);
                // When server and program agree on structure, a download happens only if the
                // server's structure or data version is higher than the local one. E.g. local data
                // 41 and server data 42 triggers a replace, while equal versions just push the
                // next check out a day.
                if (iServerStructVersion == structureCode)
                {
                    if (iServerStructVersion > iStructVersion || iServerDataVersion > iDataVersion)
                    {
                        string s = DMUtil.DownloadFile(databaseUrl);
                        if (s == "")
                        {
                            if (iStructVersion == structureCode)    // Shouldn't happen, but could from network interruption
                            {
                                DMUtil.RegPut(regValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                                return true;
                            }
                            // The local file has an incompatible structure and no replacement
                            // arrived, so the code stops. It stores the current time so the check
                            // is due again in the next session.
                            DMUtil.MessageBox("Error downloading breaker database.\nBreaker curve commands cannot be run.");
                            DMUtil.Browse("https://www.dorlera.biz/help/electrobim/installation/update/");
                            CloseBreakerDatabase();
                            DMUtil.RegPut(regValue, DateTime.UtcNow.ToUniversalTime().Ticks); // Retry immediately
                            breakerDbUpdateFailed = true;   // Sticky: don't re-prompt every command
                            return false;
                        }
                        // The connection is closed so the file it has open can be overwritten;
                        // dbBreakers stays non-null for the reopen below.
                        dbBreakers.Close();
                        string backupFile = System.IO.Path.Combine(appdataDmfolder, DmBreakerDbHelper.BackupFileName);
                        // Back up the current database and replace it with the downloaded one
                        try
                        {
                            // The current file is saved under the backup name before the download
                            // overwrites it.
                            System.IO.File.Copy(appdataDbfile, backupFile, true);
                            DMUtil.GrantFullControl(backupFile);
                            System.IO.File.Copy(s, appdataDbfile, true);
                            DMUtil.GrantFullControl(appdataDbfile);
                            System.IO.File.Delete(s);
                        }
                        catch (Exception ex)
                        {
                            DMCommand.HandleExceptionMessage("Error updating breaker database.\nBreaker curve commands cannot be run.", System.Reflection.MethodInfo.GetCurrentMethod().Name, "ConnectToBreakerDatabase", ex);
                            CloseBreakerDatabase();
                            DMUtil.RegPut(regValue, DateTime.UtcNow.ToUniversalTime().Ticks); // Retry immediately
                            breakerDbUpdateFailed = true;
                            return false;
                        }
                        // On success the same connection object is reopened on the replaced file.
                        if (OpenBreakerDatabase())
                        {
                            DMUtil.RegPut(regValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                            return true;
                        }
                        CloseBreakerDatabase();
                        DMUtil.RegPut(regValue, DateTime.UtcNow.ToUniversalTime().Ticks); // Retry immediately
                        breakerDbUpdateFailed = true;
                        return false;
                    }

                    DMUtil.RegPut(regValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                    return true;
                }
                // The server structure differs from the program's. If the local file still matches
                // the program, it stays in use and the check waits a day.
                if (iStructVersion == structureCode)
                {
                    DMUtil.RegPut(regValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
                    return true;
                }
                // Neither the local nor the server database fits this program, and the next check
                // is set an hour ahead.
                DMUtil.MessageBox("Breaker database version error.\nUpgrade to the latest version of ElectroBIM.");
                DMUtil.Browse("https://www.dorlera.biz/help/electrobim/installation/update/");
                CloseBreakerDatabase();
                DMUtil.RegPut(regValue, DateTime.UtcNow.AddHours(1).ToUniversalTime().Ticks);
                breakerDbUpdateFailed = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the connection if it is open and drops the object, so the next
        /// ConnectToBreakerDatabase creates a fresh one. Calling it again does nothing once
        /// dbBreakers is null.
        /// </summary>
        public void CloseBreakerDatabase()
        {
            if (dbBreakers == null)
                return;
            if (dbBreakers.IsOpen())
                dbBreakers.Close();
            dbBreakers = null;
        }

        /// <summary>
        /// Opens the database file under the common application data folder on the existing
        /// dbBreakers object. Returns false, without a message, when no object has been created.
        /// </summary>
        private bool OpenBreakerDatabase()
        {
            if (dbBreakers == null)
                return false;

            // Breaker database location: ProgramData\DorleRa Software\Electrical RT
            string dmFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa Software");
            string appdataDmSubfolder = System.IO.Path.Combine(dmFolder, "Electrical RT");
            string appdataDbfile = System.IO.Path.Combine(appdataDmSubfolder, DmBreakerDbHelper.DatabaseFileName);

            string appVersion;
            try
            {
                appVersion = dbBreakers.Open(appdataDbfile, false, true);
            }
            catch (Exception ex)
            {
                DMCommand.HandleExceptionMessage("Error opening breaker database.\nBreaker curve commands cannot be run.", System.Reflection.MethodInfo.GetCurrentMethod().Name, "OpenBreakerDatabase", ex);
                return false;
            }
            // Open reports its outcome as a string: empty or "*REPAIR*" marks an unusable file,
            // and any other value counts as success.
            if (appVersion == "" || appVersion == "*REPAIR*")
            {
                DMUtil.MessageBox("Breaker database is corrupt.\nBreaker curve commands cannot be run.");
                return false;
            }            
            return true;
        }
        // <!-- ===============================================-->
        // <!--         Database update helper functions        -->
        // <!-- ===============================================-->
        // Note: This function can be invoked independent of the command to update the database
        public static void UpdateBreakerDatabase()
        {
            // Builds the same common application data path as OpenBreakerDatabase. appdataDmfolder
            // here holds the full file path, including the database file name.
            string dmFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa Software");
            string appdataDmSubfolder = System.IO.Path.Combine(dmFolder, "Electrical RT");

            string appdataDmfolder = System.IO.Path.Combine(appdataDmSubfolder, DmBreakerDbHelper.DatabaseFileName);

            // With a local file present, the download is opened in its own connection and checked
            // before anything is replaced.
            if (System.IO.File.Exists(appdataDmfolder))
            {
                string databaseFile = DMUtil.DownloadFile(DmBreakerDbHelper.DatabaseUrl, "Error downloading breaker database.");
                if (databaseFile == "")
                    return;

                string result;

                DBConnection dbVersion;
                try
                {
                    dbVersion = (DBConnection)Activator.CreateInstance(
                        Type.GetTypeFromCLSID(new Guid("4D6FDF05-A48B-43B0-B640-64B299548BC4"))
                    );
                    result = dbVersion.Open(databaseFile, false, true);
                }
                catch (Exception ex)
                {
                    DMCommand.HandleExceptionMessage("Error opening breaker database.", System.Reflection.MethodInfo.GetCurrentMethod().Name, "UpdateBreakerDatabase", ex);
                    return;
                }
                if (result == "" || result == "*REPAIR*")
                {
                    DMUtil.MessageBox("Downloaded breaker database is corrupt.");
                    return;
                }
                // Compatibility check
                tblInts tiVersion = new tblInts(dbVersion);
                // The structure version decides the outcome: equal installs, higher asks the user
                // to upgrade the program, and lower offers to report the mismatch.
                if (!tiVersion.Seek("iStructureVersion"))
                {
                    DMUtil.MessageBox("Error reading downloaded database version.");
                    return;
                }
                if (tiVersion.iValue == structureCode)
                {
                    // The downloaded file is closed before it is copied over the installed one,
                    // and the old file is kept under the backup name.
                    dbVersion.Close();
                    string backupFile = System.IO.Path.Combine(appdataDmSubfolder, DmBreakerDbHelper.BackupFileName);
                    try
                    {
                        System.IO.File.Copy(appdataDmfolder, backupFile, true);
                        DMUtil.GrantFullControl(backupFile);
                        System.IO.File.Copy(databaseFile, appdataDmfolder, true);
                        DMUtil.GrantFullControl(appdataDmfolder);
                        System.IO.File.Delete(databaseFile);
                    }
                    catch (Exception ex)
                    {
                        DMCommand.HandleExceptionMessage("Error overwriting current breaker database.", System.Reflection.MethodInfo.GetCurrentMethod().Name, "UpdateBreakerDatabase", ex);
                        return;
                    }
                    // We know in these situations, when enabled, that there's no need to immediately recheck a new version
                    DMUtil.RegPut(DmBreakerDbHelper.NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);

                    // The same connection and tblInts object are reused on the installed file only
                    // to report its data version; any error leaves the default text in the
                    // message.
                    string versionString = "Error reading database version.";
                    try
                    {
                        result = dbVersion.Open(appdataDmfolder, false, true);
                        if (tiVersion.Seek("iDataVersion"))
                            versionString = "Database Version: " + tiVersion.iValue.ToString();
                    }
                    catch (Exception)
                    {
                    }
                    if (dbVersion.IsOpen())
                        dbVersion.Close();
                    DMUtil.MessageBox("Breaker database has been updated." + "\n\n" + appdataDmfolder + "\n\n" + versionString);
                    return;
                }
                else if (tiVersion.iValue > structureCode)
                {
                    DMUtil.MessageBox("Update ElectroBIM before you can update the breaker database.\n\nDownload and install the latest version of ElectroBIM from our website.\n\nProgram Database Version: " + structureCode.ToString() + "\n\nOnline Database Version: " + tiVersion.iValue.ToString());
                    DMUtil.Browse("https://www.dorlera.biz/help/electrobim/installation/update/");
                }
                else
                {
                    // Reached when the downloaded structure version is lower than structureCode.
                    DMUtil.EmailTaskDialog("Error Updating Breaker Database", "Your version of ElectroBIM is more recent than the current breaker database." + "\n\n" + "Contact DorleRa Software support to resolve this error.", "ElectroBIM: Error Updating Breaker Database", "Error updating breaker database. Program version is newer than website version." + "\n\n" + "Program Database Version: " + structureCode.ToString() + "\n\n" + "Online Database Version: " + tiVersion.iValue.ToString(), "Report error to support@dorlera.biz", "Ignore and continue using current breaker database");
                }
                return;
            }
            // If still here, then haven't downloaded, put in the database to start everything off
            string s = DMUtil.DownloadFile(DmBreakerDbHelper.DatabaseUrl, "Error downloading breaker database.");
            // No local file yet: download, check its structure, then copy it into place without a
            // backup.
            if (s == "")
                return;

            int iServerStructVersion = 0;
            DBConnection db = null;
            try
            {
                db = (DBConnection)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("4D6FDF05-A48B-43B0-B640-64B299548BC4"))
                );
                string result = db.Open(s, false, true);
                // An unusable open result leaves iServerStructVersion at 0, and the finally block
                // closes the temporary connection on every path.
                if (result != "" && result != "*REPAIR*")
                    iServerStructVersion = DmBreakerDbHelper.ReadStructureVersion(db);
            }
            catch (Exception ex)
            {
                DMCommand.HandleExceptionMessage("Error opening breaker database.", System.Reflection.MethodInfo.GetCurrentMethod().Name, "UpdateBreakerDatabase", ex);
                return;
            }
            finally
            {
                if (db != null && db.IsOpen())
                    db.Close();
            }

            // A mismatch stops before anything is copied, so no local file is created.
            if (iServerStructVersion != structureCode)
            {
                DMUtil.MessageBox("Breaker database version error.\nBreaker curve commands cannot be run.");
                return;
            }

            try
            {
                System.IO.File.Copy(s, appdataDmfolder, true);
                DMUtil.GrantFullControl(appdataDmfolder);
                System.IO.File.Delete(s);
            }
            catch (Exception ex)
            {
                DMCommand.HandleExceptionMessage("Error creating breaker database.", System.Reflection.MethodInfo.GetCurrentMethod().Name, "UpdateBreakerDatabase", ex);
                return;
            }

            // Schedules the next automatic check a day out, in the same registry value
            // ConnectToBreakerDatabase reads.
            DMUtil.RegPut(DmBreakerDbHelper.NextUpdateRegValue, DateTime.UtcNow.AddDays(1).ToUniversalTime().Ticks);
            DMUtil.MessageBox("Breaker database has been updated.");
        }
        /// <summary>
        /// Returns the filled region type id for a curve, cycling through four document settings by
        /// iCurveNumber % 4. Remainders 1, 2, 3 and 0 map to SCG_curve_hatch1 to 4, so curve 6 uses
        /// hatch2. Negative curve numbers give a negative remainder in C#, match none, and fall
        /// back to the first filled region type.
        /// </summary>
        public static ElementId GetFilledRegionId(int iCurveNumber, Document doc)
        {
            DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
            string s = "";
            if (iCurveNumber % 4 == 1)
                s = DMUtil.CategoryName(info.GetString("SCG_curve_hatch1"));
            else if (iCurveNumber % 4 == 2)
                s = DMUtil.CategoryName(info.GetString("SCG_curve_hatch2"));
            else if (iCurveNumber % 4 == 3)
                s = DMUtil.CategoryName(info.GetString("SCG_curve_hatch3"));
            else if (iCurveNumber % 4 == 0)
                s = DMUtil.CategoryName(info.GetString("SCG_curve_hatch4"));
            // Get types
            FilteredElementCollector col = new FilteredElementCollector(doc)
              .OfClass(typeof(FilledRegionType));

            // With no name configured, the document's first filled region type is used.
            if (s == "")
                return col.FirstElementId();

            // First, check if a filled region style already exists.
            foreach (FilledRegionType filledRegionType in col)
            {
                if (filledRegionType is FilledRegionType)
                {
                    if (filledRegionType.Name == s)
                    {
                        return filledRegionType.Id;
                    }
                }
            }

            // no filled region style exists, so create a new one:

            // Retrieve an existing filled region style (all properties will be replaced afterwards)
            FilledRegionType newFilledRegionType = col.FirstElement() as FilledRegionType;
            // A new type is copied from the first existing one and named after the setting, so
            // later calls find it by name. Duplicate changes the document, so callers need an open
            // Revit transaction.
            if (newFilledRegionType == null)
            {
                return null;
            }

            // Duplicate the filled region type found.
            newFilledRegionType = newFilledRegionType.Duplicate(s) as FilledRegionType;
            if (newFilledRegionType == null) return null;

            // Retrieve existing fill pattern (to be used as foreground pattern)
            FilteredElementCollector colFillPatterns = new FilteredElementCollector(doc)
              .OfClass(typeof(FillPatternElement));
            // Only a solid fill that targets drafting views is accepted; without one, no type is
            // returned.
            ElementId solidFillId = null;
            foreach (Element element in colFillPatterns)
            {
                if (element is FillPatternElement)
                {
                    FillPatternElement fillPatternElement = element as FillPatternElement;
                    if (fillPatternElement.GetFillPattern().IsSolidFill)

                        if (fillPatternElement.GetFillPattern().IsSolidFill && fillPatternElement.GetFillPattern().Target == FillPatternTarget.Drafting)
                        {
                            solidFillId = fillPatternElement.Id;
                            break;
                        }
                }
            }


            if (solidFillId == null)
            {
                return null;
            }

            newFilledRegionType.ForegroundPatternId = solidFillId;
            // The gray level falls with the remainder, giving 230, 185, 140 and 95 for curves 1 to
            // 4, so neighbouring curves differ in shade; curve 7, for example, gets 140.
            byte nColor = 0;
            if (iCurveNumber % 4 == 1)
                nColor = 230;
            else if (iCurveNumber % 4 == 2)
                nColor = 185;
            else if (iCurveNumber % 4 == 3)
                nColor = 140;
            else if (iCurveNumber % 4 == 0)
                nColor = 95;
            newFilledRegionType.ForegroundPatternColor = new Color(nColor, nColor, nColor);
            newFilledRegionType.BackgroundPatternId = new ElementId(-1); //no pattern       
            // Masking makes the region hide elements drawn behind it.
            newFilledRegionType.IsMasking = true;
            return newFilledRegionType.Id;
        }
    }
}
