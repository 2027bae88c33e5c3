/*
 * Names each column of the conduit-run sheet as an enum member, and System.ComponentModel supplies
 * the Description attribute that holds each column's header text.
 */
using System.ComponentModel;

namespace ZallaNix.Evolve
{
    /// <summary>Columns of the Evolve conduit-run sheet, in export order; each description is its header.</summary>
    public enum EvolveConduitRunFields
    {
        /// <summary>
        /// No member sets a value, so Id is 0 and each member is one more than the one above, which
        /// makes Notes 21; inserting or moving a member shifts every later number.
        /// </summary>
        [Description("ID")] Id,
        [Description("Start")] Start,
        [Description("Finish")] Finish,
        [Description("System")] System,
        [Description("Parallel Quantity")] ParallelQuantity,
        /// <summary>
        /// The inch unit appears only in the header text.
        /// </summary>
        [Description("Size (in)")] SizeIn,
        [Description("Type")] Type,
        [Description("Wire Fill ID")] WireFillId,
        [Description("Material")] Material,
        [Description("Insulation")] Insulation,
        [Description("Voltage")] Voltage,
        [Description("Amperage")] Amperage,
        [Description("Wire Description")] WireDescription,
        [Description("Conduit Fill")] ConduitFill,
        [Description("Modeled Length")] ModeledLength,
        [Description("Estimated Length")] EstimatedLength,
        [Description("Installed Length")] InstalledLength,
        [Description("Makeup Length")] MakeupLength,
        [Description("Order Length")] OrderLength,
        [Description("Status")] Status,
        [Description("Circuit")] Circuit,
        [Description("Notes")] Notes,
    }
}
