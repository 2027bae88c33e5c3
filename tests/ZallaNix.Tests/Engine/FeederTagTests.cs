/*
 * Checks the feeder ID text that FeederTagCreator builds, the FeederTagModel key, and
 * FeederTagList round trips through a customization file and through a Revit document. The creator
 * tests compare exact strings, so any change in the tag format shows up here. The Revit collection
 * makes xUnit run these tests one at a time alongside the other classes in that collection.
 */
using System;
using System.IO;
using Xunit;

namespace ZallaNix.Tests.Engine
{
    /// <summary>Feeder ID text in the short and long formats, and the tag key.</summary>
    [Collection("Revit")]
    public class FeederTagTests
    {
        /// <summary>
        /// The helper takes its parameters in a different order from the constructor, and fixes the
        /// amps at 100 and the last argument at "J".
        /// </summary>
        static FeederTagCreator Tag(bool neutralSeparate, int phases, string neutral, int neutralWires, string ground, bool service, bool iso) =>
            new FeederTagCreator(100, neutral, ground, phases, neutralSeparate, iso, neutralWires, service, "J");

        [Fact]
        public void ShortCountsNeutralsIntoTheWires()
        {
            // Without a separate neutral, phases and neutral wires add up: 3 + 1 gives 4, and 3 +
            // 2 gives 5.
            Assert.Equal("100/4", Tag(false, 3, "#2", 1, "#6", false, false).Short());
            Assert.Equal("100/5U", Tag(false, 3, "#2", 2, "", false, false).Short());
            Assert.Equal("100/4JI", Tag(false, 3, "#2", 1, "#6", true, true).Short());
        }

        [Fact]
        public void ShortWithSeparateNeutralMarksMissingNeutral()
        {
            // With a separate neutral only the phases are counted, so 3 stays 3 with one or two
            // neutral wires, and the suffix follows the neutral count or the empty neutral size.
            Assert.Equal("100/2D", Tag(true, 2, "", 1, "#8", false, false).Short());
            Assert.Equal("100/3NN", Tag(true, 3, "#2", 2, "#8", false, false).Short());
            Assert.Equal("100/3", Tag(true, 3, "#2", 1, "#8", false, false).Short());
        }

        [Fact]
        public void LongSpellsOutGroundAndIsolatedGround()
        {
            Assert.Equal("100/4GIG", Tag(false, 3, "#2", 1, "#6", false, true).Long());
            Assert.Equal("100/3NNJ", Tag(true, 3, "#2", 2, "#6", true, false).Long());
        }

        [Fact]
        public void CustomizationFileLoadsBackTheSameIds()
        {
            // A unique temporary name keeps runs apart, and the finally block deletes the file
            // even when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "feederids-" + Guid.NewGuid().ToString("N") + ".txt");
            var list = new FeederTagList(null, false, true);
            FeederTagGroupModel group = list.AddGroup("Lighting", "DME-ID", "Round");
            list.Tags.Add(new FeederTagModel { IxFeederTag = 1, IxFeederTagGroup = group.IxFeederTagGroup, FeederDescription = "4 #2", FeederId = "A1", Ampacity = 100 });
            try
            {
                list.WriteFile(path);
                var loaded = new FeederTagList(null, false, true);
                Assert.True(loaded.LoadFile(path));
                Assert.True(loaded.ListsEqual(list));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ListsNumberingTheSameGroupsApartAreEqual()
        {
            // Adds the groups in the given order, then attaches one tag to whatever index Power
            // received.
            FeederTagList List(params string[] groups)
            {
                var list = new FeederTagList(null, false, true);
                foreach (string name in groups)
                    list.AddGroup(name, "DME-ID", "Round");
                list.FindGroup("Power", out FeederTagGroupModel power);
                list.Tags.Add(new FeederTagModel { IxFeederTag = 1, IxFeederTagGroup = power.IxFeederTagGroup, FeederDescription = "4 #2", FeederId = "A1", Ampacity = 100 });
                return list;
            }
            // The same groups added in opposite order may number Power differently, yet the two
            // lists must compare equal.
            FeederTagList doc = List("Lighting", "Power"), master = List("Power", "Lighting");
            Assert.True(doc.ListsEqual(master));
            master.Tags[0].IxFeederTagGroup = 2;
            Assert.False(doc.ListsEqual(master));
        }

        [Fact]
        public void KeyIgnoresSpacesInTheDescription()
        {
            // "4 #2" loses its space and true prints as "True", all joined by "|".
            Assert.Equal("100|4#2|True", FeederTagModel.GetSx(100, "4 #2", true));
        }

        [Fact]
        public void ATagReusingADeletedTagsIndexSurvivesALaterSave()
        {
            var doc = new Autodesk.Revit.DB.Document(new Autodesk.Revit.ApplicationServices.Application("2026"), "Tags");
            using (var t = new Autodesk.Revit.DB.Transaction(doc, "Project data"))
            {
                t.Start();
                // Data storage is created in a committed transaction before the list writes to the
                // document.
                ElementInfo.GetDocumentDataStorage(doc);
                t.Commit();
            }
            var list = new FeederTagList(doc, false, true);
            int group = list.AddGroup("Power", "DME-ID", "Round").IxFeederTagGroup;
            var removed = new FeederTagModel { IxFeederTag = 1, IxFeederTagGroup = group, FeederDescription = "4 #2", FeederId = "A1", Ampacity = 100 };
            list.Tags.Add(removed);
            list.WriteDoc();
            list.DeleteTags(new[] { removed });
            list.WriteDoc();
            list.Tags.Add(new FeederTagModel { IxFeederTag = 1, IxFeederTagGroup = group, FeederDescription = "4 #6", FeederId = "A2", Ampacity = 60 });
            list.WriteDoc();
            // The delete freed index 1 and the new tag reused it, so this extra unchanged save
            // must not drop the tag, and a fresh list read from the document holds only A2.
            list.WriteDoc();
            Assert.Equal("A2", Assert.Single(new FeederTagList(doc).Tags).FeederId);
        }
    }
}
