/*
 * Exercises the breaker table classes of ZallaNix.Electrical against a temporary copy of the
 * breaker database. The tests cover appending, seeking by key, editing, deleting, walking rows,
 * empty columns, and the trip lookups through leaf, instantaneous setting and amp choice. The
 * constructor copies the shipped file and opens it, and Dispose closes the connection and deletes
 * the copy. xUnit builds a new instance for each test, so every test starts from its own untouched
 * copy. Several table objects share one connection, and the tests read through a second object to
 * show that a change reached the database and not only the object that made it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jet64Lib;
using Xunit;
using ZallaNix.Electrical;

namespace ZallaNix.Tests.Libraries
{
    /// <summary>
    /// The breaker table classes over a copy of the breaker database the add-in ships.
    /// </summary>
    public class BreakerTableTests : IDisposable
    {
        /// <summary>
        /// A unique name for each instance keeps tests from sharing a copy.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "breakers-" + Guid.NewGuid().ToString("N") + ".dm");
        private readonly DBConnection db = new DBConnection();

        public BreakerTableTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, DmBreakerDbHelper.DatabaseFileName), path);
            Assert.NotEqual("", db.Open(path, false, true));
        }

        public void Dispose()
        {
            db.Close();
            File.Delete(path);
        }

        [Fact]
        public void AppendedRowIsFoundByKeyThenReplacedThenDeleted()
        {
            var group = new tblBreakerGroup(db);
            group.sName = "Molded case";
            // AddNew writes the row and fills ixBreakerGroup with its new key, which is expected
            // to be nonzero.
            group.AddNew();
            int ix = group.ixBreakerGroup;
            Assert.NotEqual(0, ix);

            var read = new tblBreakerGroup(db);
            Assert.True(read.Seek(ix));
            Assert.Equal("Molded case", read.sName);

            read.sName = "Insulated case";
            // Edit writes the current values back to the row that read last sought, and group must
            // Seek again to see them.
            read.Edit();
            Assert.True(group.Seek(ix));
            Assert.Equal("Insulated case", group.sName);

            // Delete removes the row that group is positioned on, so a later Seek for that key
            // fails.
            group.Delete();
            Assert.False(read.Seek(ix));
        }

        [Fact]
        public void NumbersYesNoAndEmptyColumnsReadBack()
        {
            var breakerBase = new tblBreakerBase(db);
            breakerBase.bFuse = true;
            breakerBase.bAdjustable = false;
            breakerBase.iPolesBits = 8;
            breakerBase.AddNew();
            var inst = new tblBreakerInst(db);
            inst.dMinInstCurrent = 2.5;
            inst.dMaxInstCurrent = 4;
            inst.AddNew();
            // The row is first written with 4, then the column is marked empty and Edit writes
            // that change.
            inst.dMaxInstCurrent_SetNil();
            inst.Edit();

            var readBase = new tblBreakerBase(db);
            Assert.True(readBase.Seek(breakerBase.ixBreakerBase));
            Assert.True(readBase.bFuse);
            Assert.False(readBase.bAdjustable);
            Assert.Equal(8, readBase.iPolesBits);
            var readInst = new tblBreakerInst(db);
            Assert.True(readInst.Seek(inst.ixBreakerInst));
            Assert.Equal(2.5, readInst.dMinInstCurrent);
            Assert.True(readInst.dMaxInstCurrent_IsNil());
        }

        [Fact]
        public void InstantaneousRowsAreWalkedInKeyOrder()
        {
            foreach (var name in new[] { "A", "B", "C" })
            {
                var row = new tblBreakerInst(db);
                row.sName = name;
                row.AddNew();
            }
            var walk = new tblBreakerInst(db);
            var names = new List<string>();
            // First and Next return false once they pass the last row, which also leaves IsEOF
            // true. The exact list of three names means the copied table starts with no
            // instantaneous rows.
            for (bool found = walk.First(); found; found = walk.Next())
            {
                names.Add(walk.sName);
            }
            Assert.Equal(new[] { "A", "B", "C" }, names);
            Assert.True(walk.IsEOF());
        }

        [Fact]
        public void TripIsFoundFromLeafAndInstantaneousSetting()
        {
            // The leaf points at base 5 and the setting at instantaneous group 3. Two trips exist
            // for base 5, and the earlier one is for group 4.
            var leaf = new tblBreakerLeaf(db);
            leaf.ixBreakerBase = 5;
            leaf.AddNew();
            var inst = new tblBreakerInst(db);
            inst.ixBreakerInstGroup = 3;
            inst.AddNew();
            var first = new tblBreakerTrip(db);
            first.ixBreakerBase = 5;
            first.ixBreakerInstGroup = 4;
            first.AddNew();
            var matching = new tblBreakerTrip(db);
            matching.ixBreakerBase = 5;
            matching.ixBreakerInstGroup = 3;
            matching.AddNew();

            var found = new tblBreakerTrip(db);
            // The lookup goes from leaf to base and from setting to group, and picks the group 3
            // trip over the earlier one.
            Assert.True(found.SeekLeafInst(leaf.ixBreakerLeaf, inst.ixBreakerInst));
            Assert.Equal(matching.ixBreakerTrip, found.ixBreakerTrip);
            // An instantaneous setting that is not in the table falls back to the base's first trip.
            Assert.True(found.SeekLeafInst(leaf.ixBreakerLeaf, inst.ixBreakerInst + 1));
            Assert.Equal(first.ixBreakerTrip, found.ixBreakerTrip);
            // A leaf key with no row finds nothing.
            Assert.False(found.SeekLeafInst(leaf.ixBreakerLeaf + 1, inst.ixBreakerInst));
        }

        [Fact]
        public void RangedTripIsFoundOnlyByItsOwnAmpChoice()
        {
            // Both trips cover 100 to 400 A on base 9001 with bChoices set.
            tblBreakerTrip AddRangedTrip()
            {
                var trip = new tblBreakerTrip(db);
                trip.ixBreakerBase = 9001;
                trip.iMinAmps = 100;
                trip.iMaxAmps = 400;
                trip.bChoices = true;
                trip.AddNew();
                return trip;
            }
            var withChoice = AddRangedTrip();
            var withoutChoice = AddRangedTrip();
            var choice = new tblBreakerTripChoice(db);
            choice.ixBreakerTrip = withChoice.ixBreakerTrip;
            choice.iAmps = 225;
            choice.AddNew();

            var tcc = new TimeCurrentCurve();
            tcc.dbBreakers = db;
            Assert.True(tcc.ixBreakerTrip_fromBreakerBase(9001, withChoice.ixBreakerTrip, 225, 480, out int ixFound));
            Assert.Equal(withChoice.ixBreakerTrip, ixFound);
            // 225 A also lies within the second trip's range, but with no choice row for it the
            // lookup fails.
            Assert.False(tcc.ixBreakerTrip_fromBreakerBase(9001, withoutChoice.ixBreakerTrip, 225, 480, out ixFound));
        }

        [Fact]
        public void ValueAssignedToAnEmptyColumnIsWritten()
        {
            var inst = new tblBreakerInst(db);
            inst.sName = "A";
            inst.AddNew();
            // A column that was never assigned before AddNew stays empty.
            Assert.True(inst.dMaxInstCurrent_IsNil());
            inst.dMaxInstCurrent = 4;
            inst.Edit();

            var read = new tblBreakerInst(db);
            Assert.True(read.Seek(inst.ixBreakerInst));
            Assert.Equal(4, read.dMaxInstCurrent);
        }

        [Fact]
        public void ValueAssignedToAnEmptyDelayGroupColumnIsWritten()
        {
            var lt = new tblLTDelayGroup(db);
            lt.dLTDelaySlope = 1;
            lt.AddNew();
            Assert.True(lt.dLTDelayMin_IsNil());
            // The same check runs on a double column of the long delay group and an int column of
            // the short delay group.
            lt.dLTDelayMin = 2.5;
            lt.Edit();
            var st = new tblSTDelayGroup(db);
            st.dSTDelayMin = 1;
            st.AddNew();
            Assert.True(st.iSTDelayType_IsNil());
            st.iSTDelayType = 3;
            st.Edit();

            var readLt = new tblLTDelayGroup(db);
            Assert.True(readLt.Seek(lt.ixLTDelayGroup));
            Assert.Equal(2.5, readLt.dLTDelayMin);
            var readSt = new tblSTDelayGroup(db);
            Assert.True(readSt.Seek(st.ixSTDelayGroup));
            Assert.Equal(3, readSt.iSTDelayType);
        }
    }
}
