/*
 * Builds a fixed lookup table of transformer sizes and writes it into the document's data storage
 * as two extensible-storage entities. First comes a small entity holding the five voltage labels
 * and an index map derived from them. Then comes a larger entity whose dictionaries are all keyed
 * by one shared running row index: kVA, voltage group, two integer columns, and a reverse map from
 * "voltage:kVA" text back to that index. Writing the entities modifies the document, so the caller
 * must already have an open Revit transaction.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Electrical;
 

namespace ZallaNix
{
    partial class WireSizeCustomization
    {
        /// <summary>
        /// Stores one entity per schema each time it runs. Revit's SetEntity replaces any existing
        /// entity of the same schema, so calling this again resets the table rather than adding a
        /// second copy.
        /// </summary>
        public static void InitXFMRSize(Document doc)
        {
            // Keys 1 to 5 are the only keys the table below reads through sVoltage[n]. Removing or
            // renumbering one makes that indexer throw KeyNotFoundException while the list is
            // being built.
            IDictionary<int, string> sVoltage = new Dictionary<int , string>();
            sVoltage.Add(1, "120");
            sVoltage.Add(2, "208");
            sVoltage.Add(3, "240");
            sVoltage.Add(4, "480");
            sVoltage.Add(5, "600");

            // Field names passed to Set must match the fields defined by the schema. A misspelled
            // name throws instead of silently adding a field.
            Entity ent4 = new Entity(ElectricalSchemas.GetXfmrSizeGroupSchema());
            ent4.Set<IDictionary<int, string>>("sVoltage", sVoltage);
            // The second field is derived from the same sVoltage dictionary, so both fields in
            // this entity always describe the same five labels.
            ent4.Set<IDictionary<string, int>>("sxXfmrSizeGroup", DMUtil.CreateIndexMap(sVoltage));
            // Written before the size table, but the two entities are independent. The rows below
            // only copy the label strings and do not reference this entity.
            ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent4);

            // These five dictionaries are parallel columns. For any row index i, dkVA[i],
            // sxXfmrSizeGroup[i], iOcpOne[i] and iOcpThree[i] all describe the same table row.
            IDictionary<int, double> dkVA = new Dictionary<int, double>();
            IDictionary<int, string> sxXfmrSizeGroup = new Dictionary<int, string>();
            IDictionary<int, int> iOcpOne = new Dictionary<int, int>();
            IDictionary<int, int> iOcpThree = new Dictionary<int, int>();
            IDictionary<string, int> sxXfmrSize = new Dictionary<string, int>();
            // Row indexes are assigned in list order starting at 0. Reordering or inserting rows
            // changes the index of every later row.
            int iIndex = 0;

            // Each row is voltage label, kVA, then the values for iOcpOne and iOcpThree. Each
            // voltage group has 28 rows, giving 140 rows with indexes 0–139. The groups start at 0
            // (120), 28 (208), 56 (240), 84 (480) and 112 (600). The element types must stay
            // exactly string, double, int, int. The loop unboxes them with direct casts, so
            // writing a kVA as a plain integer literal such as 5 instead of 5d would throw
            // InvalidCastException.
            List<List<object>> xfmrSizes = new List<List<object>>()
            {
                new List<object>() { sVoltage[1],1d,10,0},
                new List<object>() { sVoltage[1],1.5d ,15,0},
                new List<object>() { sVoltage[1],2d ,20,0},
                new List<object>() { sVoltage[1],3d ,35,20},
                new List<object>() { sVoltage[1],5d ,60,0},
                new List<object>() { sVoltage[1],6d ,0,40},
                new List<object>() { sVoltage[1],7.5d ,80,0},
                new List<object>() { sVoltage[1],9d ,0,60},
                new List<object>() { sVoltage[1],10d ,110,0},
                new List<object>() { sVoltage[1],15d ,175,100},
                new List<object>() { sVoltage[1],25d ,300,0},
                new List<object>() { sVoltage[1],30d ,0,200},
                new List<object>() { sVoltage[1],37.5d ,400,0},
                new List<object>() { sVoltage[1],45d ,0,300},
                new List<object>() { sVoltage[1],50d ,600,0},
                new List<object>() { sVoltage[1],75d ,800,500},
                new List<object>() { sVoltage[1],100d ,1200,0},
                new List<object>() { sVoltage[1],112.5d ,0,700},
                new List<object>() { sVoltage[1],150d ,0,1000},
                new List<object>() { sVoltage[1],167d ,2000,0},
                new List<object>() { sVoltage[1],200d ,2250,0},
                new List<object>() { sVoltage[1],225d ,0,1600},
                new List<object>() { sVoltage[1],250d ,3000,0},
                new List<object>() { sVoltage[1],300d ,0,2000},
                new List<object>() { sVoltage[1],333d ,4500,0},
                new List<object>() { sVoltage[1],500d ,0,4000},
                new List<object>() { sVoltage[1],750d ,0,5000},
                new List<object>() { sVoltage[1],1000d ,0,6000},
                new List<object>() { sVoltage[2],1d, 5,0},
                new List<object>() { sVoltage[2],1.5d, 10,0},
                new List<object>() { sVoltage[2],2d, 15,0},
                new List<object>() { sVoltage[2],3d, 20,15},
                new List<object>() { sVoltage[2],5d, 35,0},
                new List<object>() { sVoltage[2],6d, 0,25},
                new List<object>() { sVoltage[2],7.5d, 50,0},
                new List<object>() { sVoltage[2],9d, 0,35},
                new List<object>() { sVoltage[2],10d, 70,0},
                new List<object>() { sVoltage[2],15d, 100,60},
                new List<object>() { sVoltage[2],25d, 175,0},
                new List<object>() { sVoltage[2],30d, 0,110},
                new List<object>() { sVoltage[2],37.5d, 250,0},
                new List<object>() { sVoltage[2],45d, 0,175},
                new List<object>() { sVoltage[2],50d, 350,0},
                new List<object>() { sVoltage[2],75d, 500,300},
                new List<object>() { sVoltage[2],100d, 700,0},
                new List<object>() { sVoltage[2],112.5d, 0,400},
                new List<object>() { sVoltage[2],150d, 0,600},
                new List<object>() { sVoltage[2],167d, 1200,0},
                new List<object>() { sVoltage[2],200d, 1400,0},
                new List<object>() { sVoltage[2],225d, 0,800},
                new List<object>() { sVoltage[2],250d, 1800,0},
                new List<object>() { sVoltage[2],300d, 0,1200},
                new List<object>() { sVoltage[2],333d, 3000,0},
                new List<object>() { sVoltage[2],500d, 0,2000},
                new List<object>() { sVoltage[2],750d, 0,3000},
                new List<object>() { sVoltage[2],1000d, 0,4000},
                new List<object>() { sVoltage[3],1d, 5,0},
                new List<object>() { sVoltage[3],1.5d, 10,0},
                new List<object>() { sVoltage[3],2d, 15,0},
                new List<object>() { sVoltage[3],3d, 20,15},
                new List<object>() { sVoltage[3],5d, 30,0},
                new List<object>() { sVoltage[3],6d, 0,25},
                new List<object>() { sVoltage[3],7.5d, 40,0},
                new List<object>() { sVoltage[3],9d, 0,30},
                new List<object>() { sVoltage[3],10d, 60,0},
                new List<object>() { sVoltage[3],15d, 80,50},
                new List<object>() { sVoltage[3],25d, 150,0},
                new List<object>() { sVoltage[3],30d, 0,100},
                new List<object>() { sVoltage[3],37.5d, 200,0},
                new List<object>() { sVoltage[3],45d, 0,150},
                new List<object>() { sVoltage[3],50d, 300,0},
                new List<object>() { sVoltage[3],75d, 400,250},
                new List<object>() { sVoltage[3],100d, 600,0},
                new List<object>() { sVoltage[3],112.5d, 0,350},
                new List<object>() { sVoltage[3],150d, 0,500},
                new List<object>() { sVoltage[3],167d, 1000,0},
                new List<object>() { sVoltage[3],200d, 1100,0},
                new List<object>() { sVoltage[3],225d, 0,700},
                new List<object>() { sVoltage[3],250d, 1400,0},
                new List<object>() { sVoltage[3],300d, 0,1000},
                new List<object>() { sVoltage[3],333d, 2000,0},
                new List<object>() { sVoltage[3],500d, 0,1600},
                new List<object>() { sVoltage[3],750d, 0,2500},
                new List<object>() { sVoltage[3],1000d, 0,4000},
                new List<object>() { sVoltage[4],1d, 5,0},
                new List<object>() { sVoltage[4],1.5d, 5,0},
                new List<object>() { sVoltage[4],2d, 10,0},
                new List<object>() { sVoltage[4],3d, 15,15},
                new List<object>() { sVoltage[4],5d, 15,0},
                new List<object>() { sVoltage[4],6d, 0,15},
                new List<object>() { sVoltage[4],7.5d, 20,0},
                new List<object>() { sVoltage[4],9d, 0,15},
                new List<object>() { sVoltage[4],10d, 30,0},
                new List<object>() { sVoltage[4],15d, 40,25},
                new List<object>() { sVoltage[4],25d, 70,0},
                new List<object>() { sVoltage[4],30d, 0,50},
                new List<object>() { sVoltage[4],37.5d, 100,0},
                new List<object>() { sVoltage[4],45d, 0,70},
                new List<object>() { sVoltage[4],50d, 150,0},
                new List<object>() { sVoltage[4],75d, 200,125},
                new List<object>() { sVoltage[4],100d, 300,0},
                new List<object>() { sVoltage[4],112.5d, 0,175},
                new List<object>() { sVoltage[4],150d, 0,250},
                new List<object>() { sVoltage[4],167d, 500,0},
                new List<object>() { sVoltage[4],200d, 550,0},
                new List<object>() { sVoltage[4],225d, 0,350},
                new List<object>() { sVoltage[4],250d, 700,0},
                new List<object>() { sVoltage[4],300d, 0,500},
                new List<object>() { sVoltage[4],333d, 900,0},
                new List<object>() { sVoltage[4],500d, 0,800},
                new List<object>() { sVoltage[4],750d, 0,1200},
                new List<object>() { sVoltage[4],1000d, 0,1600},
                new List<object>() { sVoltage[5],1d, 5,0},
                new List<object>() { sVoltage[5],1.5d, 5,0},
                new List<object>() { sVoltage[5],2d, 5,0},
                new List<object>() { sVoltage[5],3d, 15,15},
                new List<object>() { sVoltage[5],5d, 15,0},
                new List<object>() { sVoltage[5],6d, 0,15},
                new List<object>() { sVoltage[5],7.5d, 20,0},
                new List<object>() { sVoltage[5],9d, 0,15},
                new List<object>() { sVoltage[5],10d, 25,0},
                new List<object>() { sVoltage[5],15d, 35,20},
                new List<object>() { sVoltage[5],25d, 60,0},
                new List<object>() { sVoltage[5],30d, 0,40},
                new List<object>() { sVoltage[5],37.5d, 80,0},
                new List<object>() { sVoltage[5],45d, 0,60},
                new List<object>() { sVoltage[5],50d, 110,0},
                new List<object>() { sVoltage[5],75d, 175,100},
                new List<object>() { sVoltage[5],100d, 225,0},
                new List<object>() { sVoltage[5],112.5d, 0,150},
                new List<object>() { sVoltage[5],150d, 0,200},
                new List<object>() { sVoltage[5],167d, 400,0},
                new List<object>() { sVoltage[5],200d, 450,0},
                new List<object>() { sVoltage[5],225d, 0,300},
                new List<object>() { sVoltage[5],250d, 600,0},
                new List<object>() { sVoltage[5],300d, 0,400},
                new List<object>() { sVoltage[5],333d, 800,0},
                new List<object>() { sVoltage[5],500d, 0,700},
                new List<object>() { sVoltage[5],750d, 0,1000},
                new List<object>() { sVoltage[5],1000d, 0,1600},
            };
            // Walks the rows once in order and fills every column under the same index, then
            // advances it. An exception partway through leaves nothing stored, because the entity
            // is only built after the loop.
            foreach (List<object> vasize in xfmrSizes)
            {
                // The group is stored as the label text itself, not as the 1–5 key of sVoltage.
                sxXfmrSizeGroup.Add(iIndex, (string)vasize[0]);
                dkVA.Add(iIndex, (double)vasize[1]);
                // Builds the reverse lookup key from the label and the kVA's default ToString. For
                // example, the 75 kVA row in the 480 group is index 84 + 15 = 99, so it gets the
                // key "480:75". Whole kVA values print without a decimal point, so 1d gives
                // "120:1", while 1.5d gives "120:1.5". The text follows the current culture, so
                // under a comma-decimal culture it would be "120:1,5". Two rows with the same
                // voltage and kVA would make Add throw ArgumentException.
                sxXfmrSize.Add((vasize[0].ToString()) + ":" + (vasize[1].ToString()), iIndex);
                // Zero appears in one of the two integer columns on many rows. It is stored as-is,
                // with no filtering.
                iOcpOne.Add(iIndex, (int)vasize[2]);
                iOcpThree.Add(iIndex, (int)vasize[3]);
                // After the loop, iIndex equals the row count, 140.
                iIndex++;
            }


            // This entity holds all five parallel columns, so a reader can go from "voltage:kVA"
            // text to an index through sxXfmrSize and then read the other columns at that index.
            Entity ent = new Entity(ElectricalSchemas.GetXfmrSizeSchema());
            // Double-valued fields need a unit argument when set in extensible storage. The unit
            // passed here has to suit how the dkVA field is specified in the schema, or Set
            // throws.
            ent.Set<IDictionary<int, double>>("dkVA", dkVA, UnitTypeId.Custom);
            ent.Set<IDictionary<string, int>>("sxXfmrSize", sxXfmrSize);
            ent.Set<IDictionary<int, string>>("sxXfmrSizeGroup", sxXfmrSizeGroup);
            ent.Set<IDictionary<int, int>>("iOcpOne", iOcpOne);
            ent.Set<IDictionary<int, int>>("iOcpThree", iOcpThree);
            // Stored on the same data storage element as the voltage entity, but under a different
            // schema, so this write does not replace the one made earlier.
            ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent);
        }
        
    }
}
