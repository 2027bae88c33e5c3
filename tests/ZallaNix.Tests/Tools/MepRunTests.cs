/*
 * Tests the conduit and cable tray tools against runs the document already holds: drawing and
 * resizing, listing types and size tables, connecting, splitting, refitting, disconnecting and
 * walking joins. Network is the shared layout of four 10 ft EMT conduits at z = 10 on one level:
 * c1 and c2 joined at (10,0,10), and c3 and c4 meeting at (10,5,10) without being joined. Tools
 * are called through Ok and Fail, imported from RevitSession, and Kind reads a failure's error
 * kind. Lengths in the document are feet, while the tools take and report sizes in inches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;
using ZallaNix.Tests.McpHost;
using static ZallaNix.Tests.McpHost.RevitSession;
using static ZallaNix.Tests.Tools.MepKit;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The conduit and cable tray run tools against the runs the document holds.</summary>
    [Collection("Revit")]
    public class MepRunTests
    {
        /// <summary>
        /// Casting to Line throws if the run's location is not a straight line.
        /// </summary>
        private static Line Curve(Element run) => (Line)((LocationCurve)run.Location).Curve;

        /// <summary>
        /// The conduit's nominal diameter in feet, so a 1 inch conduit reads 1/12.
        /// </summary>
        private static double Trade(Element run) => run.get_Parameter(BuiltInParameter.RBS_CONDUIT_NOMINAL_DIAM_PARAM).AsDouble();

        /// <summary>c1 and c2 joined end to end along y=0; c3 alone along y=5, with c4 starting where it ends but not joined.</summary>
        private static (Conduit c1, Conduit c2, Conduit c3, Conduit c4, Level level) Network(RevitSession s) => s.Fill(doc =>
        {
            var level = Level.Create(doc, 0);
            var emt = Emt(doc);
            var c1 = Conduit(doc, emt, level, new XYZ(0, 0, 10), new XYZ(10, 0, 10));
            var c2 = Conduit(doc, emt, level, new XYZ(10, 0, 10), new XYZ(20, 0, 10));
            // Joins c1's end (connector 1) to c2's start (connector 0) at (10,0,10).
            End(c1, 1).ConnectTo(End(c2, 0));
            var c3 = Conduit(doc, emt, level, new XYZ(0, 5, 10), new XYZ(10, 5, 10));
            // c4 starts exactly where c3 ends but is not connected, which is the case
            // find_open_connectors must pair as touching.
            var c4 = Conduit(doc, emt, level, new XYZ(10, 5, 10), new XYZ(20, 5, 10));
            return (c1, c2, c3, c4, level);
        });

        [Fact]
        public async Task InsertConduitsDrawsARunOfTheTypeAtOneOfItsTradeSizes()
        {
            using var s = new RevitSession();
            // The level and EMT type made here are the only ones, and the test expects
            // insert_conduits to pick both of them.
            var (emt, level) = s.Fill(doc => { var l = Level.Create(doc, 0); return (Emt(doc), l); });

            // 1 inch is the second of the EMT sizes, so the run is drawn.
            var made = await Ok("insert_conduits", "{\"points\":[" + P(0, 0, 10) + "," + P(10, 0, 10) + "],\"diameterInches\":1}");
            var conduit = (Conduit)s.Document.GetElement(new ElementId((long)made["conduits"][0]["conduitId"]));
            Assert.Equal(emt.Id, conduit.GetTypeId());
            Assert.Equal(level.Id, conduit.LevelId);
            Assert.True(Curve(conduit).GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 0, 10)));
            // Compares to 9 decimal places, since the diameter is stored in feet.
            Assert.Equal(1.0 * Inch, Trade(conduit), 9);

            // A size the type's standard does not list is refused, naming the sizes, and nothing is drawn.
            var refused = await Fail("insert_conduits", "{\"points\":[" + P(0, 5, 10) + "," + P(10, 5, 10) + "],\"diameterInches\":1.5}");
            Assert.Equal("SizeNotAvailable", Kind(refused));
            // The refusal lists the standard's sizes, 0.75 and 1.
            Assert.Contains("0.75, 1", (string)refused["message"]);
            // Only the conduit from the first call exists, so the refused call drew nothing.
            Assert.Single(new FilteredElementCollector(s.Document).OfClass(typeof(Conduit)));
        }

        [Fact]
        public async Task SetConduitsResizesTheRunsAndReportsBeforeAndAfter()
        {
            using var s = new RevitSession();
            var (c1, _, _, _, _) = Network(s);

            var set = await Ok("set_conduits", "{\"conduitIds\":[" + c1.Id.Value + "],\"diameterInches\":1}");
            Assert.Equal(1.0 * Inch, Trade(c1), 9);
            var entry = set["conduits"].Single();
            // Before and after values are in inches: 0.75 from the default size, then 1.
            Assert.Equal(0.75, (double)entry["before"]["diameter"]["value"]);
            Assert.Equal(1.0, (double)entry["after"]["diameter"]["value"]);
        }

        [Fact]
        public async Task ListConduitTypesAnswersTheTypesStandardsAndTheirSizes()
        {
            using var s = new RevitSession();
            var emt = s.Fill(Emt);

            var list = await Ok("list_conduit_types", "{\"standardSizes\":true}");
            var type = list["conduitTypes"].Single();
            Assert.Equal(emt.Id.Value, (long)type["conduitTypeId"]);
            Assert.Equal("EMT", (string)type["standard"]);
            Assert.Equal(new[] { 0.75, 1.0 }, type["sizes"]["values"].Select(v => (double)v));
            // Each size's minBendRadius comes back in inches: 5 and 6, from the bend radii given
            // to AddSize.
            Assert.Equal(new[] { 5.0, 6.0 }, list["standardSizes"]["EMT"].Select(v => (double)v["minBendRadius"]));
        }

        [Fact]
        public async Task ListConduitSizesAnswersTheProjectsConduitSizeTableByGroup()
        {
            using var s = new RevitSession("Conduit sizes " + Guid.NewGuid());
            s.Fill(doc => ElectricalSchemas.SetIsDMERTProject(doc, true));
            await Ok("edit_wire_settings", "{\"op\":\"conduit_sizes\",\"action\":\"addGroup\",\"group\":\"Flex\"}");
            // revitTradeSizeFeet 0.0625 is 3/4 inch in feet; the escaped \\\" becomes \" in the
            // JSON, so the size's name ends in a quote mark.
            await Ok("edit_wire_settings", "{\"op\":\"conduit_sizes\",\"action\":\"addSize\",\"group\":\"Flex\",\"name\":\"3/4\\\"\",\"areaSquareInches\":0.533,\"revitTradeSizeFeet\":0.0625}");

            // Asking for "flex" finds the group added as "Flex", and the reply keeps the name as
            // it was stored.
            var group = (await Ok("list_conduit_sizes", "{\"group\":\"flex\"}"))["groups"].Single();
            Assert.Equal("Flex", (string)group["name"]);
            Assert.Equal(0.533, (double)group["conduitSizes"].Single()["areaSquareInches"]);
            // A group that was never added fails with GroupNotFound.
            Assert.Equal("GroupNotFound", Kind(await Fail("list_conduit_sizes", "{\"group\":\"Rigid\"}")));
        }

        [Fact]
        public async Task InsertAndSetCableTraysSizeTheRunsByWidthAndHeight()
        {
            using var s = new RevitSession();
            var type = s.Fill(doc => { Level.Create(doc, 0); return NewType<CableTrayType>(doc, "Ladder"); });

            var made = await Ok("insert_cable_trays", "{\"points\":[" + P(0, 0, 10) + "," + P(10, 0, 10) + "],\"widthInches\":12,\"heightInches\":4}");
            var tray = (CableTray)s.Document.GetElement(new ElementId((long)made["cableTrays"][0]["cableTrayId"]));
            Assert.Equal(type.Id, tray.GetTypeId());
            Assert.Equal(12 * Inch, tray.Width, 9);
            Assert.Equal(4 * Inch, tray.Height, 9);

            // Only the width is sent, so the height keeps its 4 inches.
            await Ok("set_cable_trays", "{\"cableTrayIds\":[" + tray.Id.Value + "],\"widthInches\":18}");
            Assert.Equal(18 * Inch, tray.Width, 9);
            Assert.Equal(4 * Inch, tray.Height, 9);
        }

        [Fact]
        public async Task ListCableTrayTypesAnswersTheTypesAndTheProjectsTraySizes()
        {
            using var s = new RevitSession();
            var type = s.Fill(doc =>
            {
                // A 12 inch nominal tray size is added to the project's size table, and
                // list_cable_tray_types reports it in inches.
                CableTraySizes.GetCableTraySizes(doc).AddSize(new MEPSize(12 * Inch, 12 * Inch, 12 * Inch, true, true));
                return NewType<CableTrayType>(doc, "Ladder");
            });

            var list = await Ok("list_cable_tray_types");
            Assert.Equal(type.Id.Value, (long)list["cableTrayTypes"].Single()["cableTrayTypeId"]);
            Assert.Equal(12.0, (double)list["cableTraySizes"]["values"].Single());
        }

        [Fact]
        public async Task ConnectRunsJoinsAConduitToATrayThroughTheirOpenEnds()
        {
            using var s = new RevitSession();
            var (conduit, tray) = s.Fill(doc =>
            {
                var level = Level.Create(doc, 0);
                var c = Conduit(doc, Emt(doc), level, new XYZ(0, 0, 10), new XYZ(10, 0, 10));
                // The tray starts at (10,0,10), where the conduit ends, so both open ends sit at
                // one point.
                return (c, Tray(doc, NewType<CableTrayType>(doc, "Ladder"), level, new XYZ(10, 0, 10), new XYZ(20, 0, 10)));
            });

            var joined = await Ok("connect_runs", "{\"elementId\":" + conduit.Id.Value + ",\"targetId\":" + tray.Id.Value + "}");
            Assert.Equal("direct", (string)joined["kind"]);
            // The conduit's end connector now refers to exactly one connector, and that connector
            // belongs to the tray.
            Assert.Equal(tray.Id, End(conduit, 1).AllRefs.Cast<Connector>().Single().Owner.Id);
        }

        [Fact]
        public async Task SplitRunCutsTheRunInTwoOfTheSameTypeAndSize()
        {
            using var s = new RevitSession();
            var (_, _, c3, _, _) = Network(s);

            // Measured from c3's start at (0,5,10), 4 ft puts the cut at (4,5,10): c3 keeps 0–4
            // and the new run takes 4–10.
            var split = await Ok("split_run", "{\"elementId\":" + c3.Id.Value + ",\"distanceFromStart\":4}");
            var tail = (Conduit)s.Document.GetElement(new ElementId((long)split["newElementId"]));
            Assert.True(Curve(c3).GetEndPoint(1).IsAlmostEqualTo(new XYZ(4, 5, 10)));
            Assert.True(Curve(tail).GetEndPoint(0).IsAlmostEqualTo(new XYZ(4, 5, 10)));
            Assert.True(Curve(tail).GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 5, 10)));
            Assert.Equal(c3.GetTypeId(), tail.GetTypeId());
            Assert.Equal(Trade(c3), Trade(tail));
        }

        [Fact]
        public async Task ResizeFittingsRefitsNothingOnABareRunAndSkipsWhatIsNoRunOrFitting()
        {
            using var s = new RevitSession();
            var (c1, _, _, _, level) = Network(s);

            // c1 is joined to c2 directly, with no fitting, so nothing is refitted; the level is
            // neither a run nor a fitting and is the only skipped id.
            var result = await Ok("resize_fittings", "{\"elementIds\":[" + c1.Id.Value + "," + level.Id.Value + "]}");
            Assert.Equal(0, (int)result["refittedCount"]);
            Assert.Equal(level.Id.Value, (long)result["skipped"].Single()["elementId"]);
        }

        [Fact]
        public async Task DisconnectConnectorsBreaksTheJoinsAndReportsThem()
        {
            using var s = new RevitSession();
            var (c1, c2, _, _, _) = Network(s);

            // Disconnecting c1 frees both sides of the join, and the reply names c2 as the element
            // it was cut from.
            var result = await Ok("disconnect_connectors", "{\"elementIds\":[" + c1.Id.Value + "]}");
            Assert.False(End(c1, 1).IsConnected);
            Assert.False(End(c2, 0).IsConnected);
            Assert.Equal(c2.Id.Value, (long)result["disconnected"].Single()["fromElementId"]);
        }

        [Fact]
        public async Task GetConnectorsReportsEachEndWithWhatItIsJoinedTo()
        {
            using var s = new RevitSession();
            var (c1, c2, _, _, _) = Network(s);

            var result = (await Ok("get_connectors", "{\"elementIds\":[" + c1.Id.Value + "]}"))["results"].Single();
            Assert.Equal("EMT", (string)result["name"]);
            var connectors = result["connectors"];
            // Connector 0 is c1's free start; connector 1, at x = 10, is joined to c2.
            Assert.False((bool)connectors[0]["isConnected"]);
            Assert.Equal(c2.Id.Value, (long)connectors[1]["connectedTo"].Single()["elementId"]);
            Assert.Equal(10.0, (double)connectors[1]["origin"]["x"]);
        }

        [Fact]
        public async Task FindOpenConnectorsListsTheUnjoinedEndsAndPairsThoseThatTouch()
        {
            using var s = new RevitSession();
            var (c1, c2, c3, c4, _) = Network(s);

            var open = (await Ok("find_open_connectors"))["openConnectors"];
            // 4 conduits × 2 ends = 8, less the 2 ends joined between c1 and c2, leaves 6; the
            // touching ends of c3 and c4 still count as open.
            Assert.Equal(6, open.Count());
            Assert.DoesNotContain(open, o => (long)o["elementId"] == c1.Id.Value && (int)o["connectorId"] == 1);
            var touching = open.Single(o => (long)o["elementId"] == c3.Id.Value && (int)o["connectorId"] == 1);
            // c3's end is paired with c4's start, which lies at the same point.
            Assert.Equal(c4.Id.Value, (long)touching["nearOpenConnector"]["elementId"]);
        }

        [Fact]
        public async Task TraceMepNetworkFollowsTheJoinsToTheOpenEnds()
        {
            using var s = new RevitSession();
            var (c1, c2, _, _, _) = Network(s);

            // Starting from c1, the trace follows the one join to c2; the length is 10 + 10 = 20
            // ft, and the walk stops at two open ends, c1's start and c2's end.
            var trace = await Ok("revit_trace_mep_network", "{\"startElementId\":" + c1.Id.Value + "}");
            Assert.Equal(new[] { c1.Id.Value, c2.Id.Value }, trace["elements"].Select(e => (long)e["elementId"]));
            Assert.Equal(20.0, (double)trace["totalCurveLengthFeet"]);
            Assert.Equal(2, (int)trace["endsByReason"]["openEnd"]);
        }
    }
}
