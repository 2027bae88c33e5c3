/*
 * Maps each tool name the bridge can call to the async handler that runs it. Plain tools sit
 * directly in Handlers. Combined tools keep a per-op table in OpHandlers, and WithOpTools adds one
 * Handlers entry per combined tool that forwards the tool name, the args and that table to
 * OpTool.RunAsync. Several ops share one tool class and pass the op name on as a string. The
 * edit_views create op picks between two view tools by the args' "kind", and a missing kind falls
 * to CreateViewTool. Lookups use ordinal comparers, so names must match case exactly.
 */
using System;
using System.Collections.Generic;
using ZallaNix.MCP.Tools;
using Handler = System.Func<Newtonsoft.Json.Linq.JObject, System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken>>;

namespace ZallaNix.MCP
{
    // The dispatch table: each manifest tool name to the tool class that runs it. A combined tool
    // goes through OpTool.RunAsync with its ops' handlers.
    internal static partial class McpServerHost
    {
        /// <summary>Tool names the tools' own messages point to.</summary>
        public static class Tools
        {
            /// <summary>
            /// Used as a dispatch key below and from tool messages, so the text users are pointed
            /// to and the key that runs the tool cannot drift apart. It must also equal the
            /// manifest's name, because CallAsync rejects any method the manifest does not know
            /// even when Handlers has it.
            /// </summary>
            public const string SetPanel = "set_electrical_panel";
            /// <summary>
            /// Same role as SetPanel: one string serves as the Handlers key and as the name quoted
            /// to callers.
            /// </summary>
            public const string DescribePanel = "describe_electrical_panel";
            /// <summary>
            /// Key of a combined tool in OpHandlers, so its Handlers entry is created by
            /// WithOpTools rather than listed directly.
            /// </summary>
            public const string ManageFamilies = "manage_families";
        }

        /// <summary>
        /// Builds one combined tool's op table from (op name, handler) pairs. This runs inside a
        /// static field initializer, so a repeated op name makes Add throw, and that surfaces as a
        /// TypeInitializationException the first time McpServerHost is touched. That stops every
        /// tool, not just the one with the duplicate.
        /// </summary>
        private static Dictionary<string, Handler> Ops(params (string Op, Handler Run)[] ops)
        {
            // Ordinal comparer: op names match exactly, so an op sent as "Move" does not find
            // "move".
            var d = new Dictionary<string, Handler>(StringComparer.Ordinal);
            // Add rather than the indexer, so a duplicate op fails immediately instead of the
            // later pair silently replacing the earlier one.
            foreach (var (op, run) in ops) d.Add(op, run);
            // The returned table is kept for the life of the process and shared by every call to
            // that combined tool.
            return d;
        }

        /// <summary>Each combined tool's ops, as ToolManifest.OpsOf lists them.</summary>
        internal static readonly Dictionary<string, Dictionary<string, Handler>> OpHandlers = new Dictionary<string, Dictionary<string, Handler>>(StringComparer.Ordinal)
        {
            [Tools.ManageFamilies] = Ops(
                ("open_from_project", OpenFamilyFromProjectTool.ExecuteAsync),
                ("open_from_disk", OpenFamilyFromDiskTool.ExecuteAsync),
                ("close", CloseFamilyTool.ExecuteAsync),
                ("load_into_project", LoadFamilyIntoProjectTool.ExecuteAsync),
                ("load_file", LoadFamilyTool.ExecuteAsync),
                ("create_from_template", CreateFamilyFromTemplateTool.ExecuteAsync),
                ("rename", RenameFamilyTool.ExecuteAsync)),
            ["edit_family"] = Ops(
                ("set_parameter", SetFamilyParameterTool.ExecuteAsync),
                ("add_parameter", AddFamilyParameterTool.ExecuteAsync),
                ("rename_parameter", RenameFamilyParameterTool.ExecuteAsync),
                ("delete_parameter", DeleteFamilyParameterTool.ExecuteAsync),
                ("associate_parameter", AssociateFamilyParameterTool.ExecuteAsync),
                ("create_type", CreateFamilyTypeTool.ExecuteAsync),
                ("rename_type", RenameFamilyTypeTool.ExecuteAsync),
                ("delete_type", DeleteFamilyTypeTool.ExecuteAsync),
                ("add_image", AddFamilyImageTool.ExecuteAsync)),
            [EditFamilyGeometryTool.Name] = Ops(
                ("extrusion", a => EditFamilyGeometryTool.ExecuteAsync("extrusion", a)),
                ("parametric_box", a => EditFamilyGeometryTool.ExecuteAsync("parametric_box", a)),
                ("clearance_zone", a => EditFamilyGeometryTool.ExecuteAsync("clearance_zone", a)),
                ("connector", a => EditFamilyGeometryTool.ExecuteAsync("connector", a)),
                ("edit_connector", a => EditFamilyGeometryTool.ExecuteAsync("edit_connector", a)),
                ("edit_extrusion", a => EditFamilyGeometryTool.ExecuteAsync("edit_extrusion", a))),
            [EditModelGeometryTool.Name] = Ops(
                ("solid", a => EditModelGeometryTool.ExecuteAsync("solid", a)),
                ("pad", a => EditModelGeometryTool.ExecuteAsync("pad", a)),
                ("sleeve", a => EditModelGeometryTool.ExecuteAsync("sleeve", a)),
                ("opening", a => EditModelGeometryTool.ExecuteAsync("opening", a))),
            ["annotate"] = Ops(
                ("dimension", CreateDimensionTool.ExecuteAsync),
                ("alignment", CreateAlignmentTool.ExecuteAsync)),
            ["manage_parameters"] = Ops(
                ("set_shared_file", SetSharedParameterFileTool.ExecuteAsync),
                ("create_shared", CreateSharedParameterTool.ExecuteAsync),
                ("bind", BindProjectParameterTool.ExecuteAsync),
                ("unbind", UnbindProjectParameterTool.ExecuteAsync)),
            ["manage_links"] = Ops(
                ("link", LinkRevitTool.ExecuteAsync),
                ("reload", a => ManageLinksTool.ExecuteAsync("reload", a)),
                ("reload_from", a => ManageLinksTool.ExecuteAsync("reload_from", a)),
                ("unload", a => ManageLinksTool.ExecuteAsync("unload", a))),
            ["transform_elements"] = Ops(
                ("move", MoveElementsTool.ExecuteAsync),
                ("copy", CopyElementsTool.ExecuteAsync),
                ("copy_to_levels", CopyToLevelsTool.ExecuteAsync),
                ("rotate", RotateElementsTool.ExecuteAsync),
                ("mirror", MirrorElementsTool.ExecuteAsync)),
            ["revit_ui"] = Ops(
                ("activate_view", SetActiveViewTool.ExecuteAsync),
                ("zoom", ZoomViewTool.ExecuteAsync),
                ("close_views", CloseViewsTool.ExecuteAsync),
                ("set_selection", SetSelectionTool.ExecuteAsync)),
            ["edit_views"] = Ops(
                // kind 'drafting' is the drafting-view tool's; every other kind is CreateViewTool's.
                ("create", a => string.Equals((string)a["kind"], "drafting", StringComparison.OrdinalIgnoreCase)
                    ? CreateDraftingViewTool.ExecuteAsync(a) : CreateViewTool.ExecuteAsync(a)),
                ("duplicate", DuplicateViewTool.ExecuteAsync),
                ("edit", EditViewTool.ExecuteAsync),
                ("graphics", SetViewGraphicsTool.ExecuteAsync),
                ("filters", EditViewFiltersTool.ExecuteAsync),
                ("hide_isolate", TemporaryHideIsolateTool.ExecuteAsync)),
            ["edit_sheets"] = Ops(
                ("edit", EditSheetsTool.ExecuteAsync),
                ("place", PlaceOnSheetTool.ExecuteAsync)),
            ["edit_circuits"] = Ops(
                ("create", CreateCircuitTool.ExecuteAsync),
                ("add", AddToCircuitTool.ExecuteAsync),
                ("remove", RemoveFromCircuitTool.ExecuteAsync),
                ("move", MoveCircuitTool.ExecuteAsync),
                ("move_devices", MoveToCircuitTool.ExecuteAsync)),
            ["draw_wires"] = Ops(
                ("between_devices", DrawWiresBetweenDevicesTool.ExecuteAsync),
                ("homerun", DrawHomerunTool.ExecuteAsync),
                ("circuits", DrawWiresOnCircuitTool.ExecuteAsync)),
            ["edit_coordination_graphs"] = Ops(
                ("insert", InsertCoordinationGraphTool.ExecuteAsync),
                ("edit", EditCoordinationGraphTool.ExecuteAsync),
                ("delete", DeleteCoordinationGraphTool.ExecuteAsync),
                ("redraw", RedrawCoordinationGraphsTool.ExecuteAsync)),
            ["edit_panel_schedules"] = Ops(
                ("insert", InsertPanelSchedulesTool.ExecuteAsync),
                ("update", UpdatePanelSchedulesTool.ExecuteAsync)),
            ["edit_one_line"] = Ops(
                ("refresh", RefreshOneLineTool.ExecuteAsync),
                ("redraw_feeders", RedrawOneLineFeedersTool.ExecuteAsync),
                ("remove_feeder", RemoveOneLineFeederTool.ExecuteAsync),
                ("reroute_feeder", RerouteFeederTool.ExecuteAsync),
                ("swap_graphic", SwapOneLineGraphicTool.ExecuteAsync),
                ("match_labels", MatchOneLineLabelsTool.ExecuteAsync),
                ("move_label", OneLineLabelTools.MoveAsync),
                ("add_label", OneLineLabelTools.AddAsync),
                ("change_link", ChangeOneLineLinkTool.ExecuteAsync),
                ("remove_symbol", RemoveOneLineSymbolTool.ExecuteAsync),
                ("move_equipment", MoveOneLineEquipmentTool.ExecuteAsync),
                ("insert_circuit", InsertCircuitTool.ExecuteAsync),
                ("insert_feeder_schedule", FeederScheduleTool.ExecuteAsync)),
            ["edit_feeder_graphics"] = Ops(
                ("add", a => EditFeederGraphicsTool.ExecuteAsync("add", a)),
                ("remove", a => EditFeederGraphicsTool.ExecuteAsync("remove", a)),
                ("move", a => EditFeederGraphicsTool.ExecuteAsync("move", a)),
                ("flip", a => EditFeederGraphicsTool.ExecuteAsync("flip", a)),
                ("swap", a => EditFeederGraphicsTool.ExecuteAsync("swap", a))),
            ["edit_wire_settings"] = Ops(
                ("wire_sizes", EditWireSizesTool.ExecuteAsync),
                ("conduit_sizes", EditConduitSizesTool.ExecuteAsync),
                ("transformer_ocp_sizes", EditTransformerOcpSizesTool.ExecuteAsync),
                ("sizing_options", EditWireSizingOptionsTool.ExecuteAsync),
                ("add_ampacity", AddWireAmpacityTool.ExecuteAsync),
                ("edit_ampacity", EditWireAmpacityTool.ExecuteAsync),
                ("delete_ampacity", DeleteWireAmpacityTool.ExecuteAsync),
                ("move_ampacity", MoveWireAmpacityTool.ExecuteAsync),
                ("ampacity_standard", SetWireAmpacityStandardTool.ExecuteAsync)),
            ["edit_mep_settings"] = Ops(
                ("conduit_type", EditConduitTypeTool.ExecuteAsync),
                ("conduit_standard", EditConduitStandardTool.ExecuteAsync),
                ("cable_tray_type", EditCableTrayTypeTool.ExecuteAsync),
                ("cable_tray_sizes", EditCableTraySizesTool.ExecuteAsync),
                ("electrical_general", EditElectricalGeneralTool.ExecuteAsync),
                ("voltage", EditVoltageTool.ExecuteAsync),
                ("distribution_system", EditDistributionSystemTool.ExecuteAsync),
                ("load_classification", EditLoadClassificationTool.ExecuteAsync),
                ("demand_factor", EditDemandFactorTool.ExecuteAsync),
                ("circuit_naming", EditCircuitNamingTool.ExecuteAsync)),
            ["edit_project_settings"] = Ops(
                ("project_info", EditProjectInfoTool.ExecuteAsync),
                ("units", EditUnitsTool.ExecuteAsync),
                ("object_style", EditObjectStylesTool.ObjectStyleAsync),
                ("line_style", EditObjectStylesTool.LineStyleAsync),
                ("line_pattern", EditLinePatternTool.ExecuteAsync),
                ("text_type", EditTextTypeTool.ExecuteAsync),
                ("global_parameter", EditGlobalParameterTool.ExecuteAsync)),
        };

        /// <summary>Every tool name to its handler; the combined tools run their ops through OpTool.</summary>
        internal static readonly Dictionary<string, Handler> Handlers = WithOpTools(new Dictionary<string, Handler>(StringComparer.Ordinal)
        {
            ["get_running_revit_instances"] = a => GetRunningRevitInstancesTool.ExecuteAsync(),
            ["async_status"] = AsyncStatusTool.ExecuteAsync,
            ["list_documents"] = a => ListDocumentsTool.ExecuteAsync(),
            ["open_project"] = OpenProjectTool.ExecuteAsync,
            ["create_project"] = CreateProjectTool.ExecuteAsync,
            ["save_project"] = SaveProjectTool.ExecuteAsync,
            ["close_project"] = CloseProjectTool.ExecuteAsync,
            ["close_revit"] = CloseRevitTool.ExecuteAsync,
            ["undo"] = UndoTool.ExecuteAsync,
            ["query_model"] = QueryModelTool.ExecuteAsync,
            ["get_element_data"] = GetElementDataTool.ExecuteAsync,
            ["set_parameter"] = SetParameterTool.ExecuteAsync,
            ["delete_elements"] = DeleteElementsTool.ExecuteAsync,
            ["list_warnings"] = ListWarningsTool.ExecuteAsync,
            ["list_levels"] = ListLevelsTool.ExecuteAsync,
            ["create_levels"] = CreateLevelsTool.ExecuteAsync,
            ["list_grids"] = ListGridsTool.ExecuteAsync,
            ["create_grids"] = CreateGridsTool.ExecuteAsync,
            ["intersect_grids"] = GridIntersectionTool.ExecuteAsync,
            ["list_phases"] = ListPhasesTool.ExecuteAsync,
            ["list_links"] = ListLinksTool.ExecuteAsync,
            ["describe_worksharing"] = DescribeWorksharingTool.ExecuteAsync,
            ["set_workset"] = SetWorksetTool.ExecuteAsync,
            ["list_rooms"] = ListRoomsTool.ExecuteAsync,
            ["get_room_at_point"] = RoomAtPointTool.ExecuteAsync,
            ["get_room_boundary"] = RoomBoundaryTool.ExecuteAsync,
            ["elements_in_room"] = ElementsInRoomTool.ExecuteAsync,
            ["find_above_below"] = FindAboveBelowTool.ExecuteAsync,
            ["create_spaces"] = CreateSpacesTool.ExecuteAsync,
            ["describe_spaces"] = DescribeSpacesTool.ExecuteAsync,
            ["find_clashes"] = FindClashesTool.ExecuteAsync,
            ["get_face_references"] = GetFaceReferencesTool.ExecuteAsync,
            ["create_reference_plane"] = CreateReferencePlaneTool.ExecuteAsync,
            ["insert_family_instance"] = InsertFamilyInstanceTool.ExecuteAsync,
            ["insert_family_instances_batch"] = InsertFamilyInstancesBatchTool.ExecuteAsync,
            ["list_family_symbols"] = ListFamilySymbolsTool.ExecuteAsync,
            ["rename_type"] = RenameTypeTool.ExecuteAsync,
            ["describe_family_type"] = DescribeFamilyTypeTool.ExecuteAsync,
            ["set_family_type"] = SetFamilyTypeTool.ExecuteAsync,
            ["get_family_parameter"] = GetFamilyParameterTool.ExecuteAsync,
            ["list_family_connectors"] = ListFamilyConnectorsTool.ExecuteAsync,
            ["describe_family_graphics"] = DescribeFamilyGraphicsTool.ExecuteAsync,
            ["check_graphic_family"] = CheckGraphicFamilyTool.ExecuteAsync,
            ["fix_graphic_family"] = FixGraphicFamilyTool.ExecuteAsync,
            ["flex_family"] = FlexFamilyTool.ExecuteAsync,
            ["list_shared_parameters"] = ListSharedParametersTool.ExecuteAsync,
            ["list_project_parameters"] = ListProjectParametersTool.ExecuteAsync,
            ["list_views"] = ListViewsTool.ExecuteAsync,
            ["get_active_view"] = GetActiveViewTool.ExecuteAsync,
            ["list_open_views"] = ListOpenViewsTool.ExecuteAsync,
            ["get_selection"] = GetSelectionTool.ExecuteAsync,
            ["create_view_template"] = CreateViewTemplateTool.ExecuteAsync,
            ["color_by_parameter"] = ColorByParameterTool.ExecuteAsync,
            ["create_views_by_value"] = CreateViewsByValueTool.ExecuteAsync,
            ["create_sheets"] = CreateSheetsTool.ExecuteAsync,
            ["describe_view"] = DescribeViewTool.ExecuteAsync,
            ["list_view_filters"] = ListViewFiltersTool.ExecuteAsync,
            ["describe_sheet"] = DescribeSheetTool.ExecuteAsync,
            ["export_sheets"] = ExportSheetsTool.ExecuteAsync,
            ["create_schedule"] = CreateScheduleTool.ExecuteAsync,
            ["list_schedule_fields"] = ListScheduleFieldsTool.ExecuteAsync,
            ["read_schedule"] = ReadScheduleTool.ExecuteAsync,
            ["add_text_note"] = AddTextNoteTool.ExecuteAsync,
            ["edit_text_notes"] = EditTextNotesTool.ExecuteAsync,
            ["tag_elements"] = TagElementsTool.ExecuteAsync,
            ["create_detail_lines"] = DrawDetailLinesTool.ExecuteAsync,
            ["edit_lines"] = EditDetailLinesTool.ExecuteAsync,
            ["create_filled_region"] = CreateFilledRegionTool.ExecuteAsync,
            ["draw_order"] = DrawOrderTool.ExecuteAsync,
            ["create_revision_clouds"] = CreateRevisionCloudsTool.ExecuteAsync,
            ["describe_project_settings"] = DescribeProjectSettingsTool.ExecuteAsync,
            ["describe_electrical_settings"] = DescribeElectricalSettingsTool.ExecuteAsync,
            ["list_distribution_systems"] = ListDistributionSystemsTool.ExecuteAsync,
            [Tools.DescribePanel] = DescribePanelTool.ExecuteAsync,
            [Tools.SetPanel] = SetPanelTool.ExecuteAsync,
            ["create_panel"] = CreatePanelTool.ExecuteAsync,
            ["list_panel_slots"] = ListPanelSlotsTool.ExecuteAsync,
            ["add_panel_slot"] = AddPanelSlotTool.ExecuteAsync,
            ["find_root_panels"] = FindRootPanelsTool.ExecuteAsync,
            ["get_connected_panels"] = GetConnectedPanelsTool.ExecuteAsync,
            ["query_circuits"] = QueryCircuitsTool.ExecuteAsync,
            ["describe_circuit"] = DescribeCircuitTool.ExecuteAsync,
            ["set_circuit"] = SetCircuitTool.ExecuteAsync,
            ["describe_instance"] = DescribeInstanceTool.ExecuteAsync,
            ["set_instance"] = SetInstanceTool.ExecuteAsync,
            ["recalculate"] = RecalculateTool.ExecuteAsync,
            ["describe_breaker_curve"] = DescribeBreakerCurveTool.ExecuteAsync,
            ["set_breaker_curve"] = SetBreakerCurveTool.ExecuteAsync,
            ["list_wires"] = ListWiresTool.ExecuteAsync,
            ["list_panel_schedules"] = ListPanelSchedulesTool.ExecuteAsync,
            ["describe_panel_schedule_templates"] = DescribePanelScheduleTemplatesTool.ExecuteAsync,
            ["edit_panel_schedule_template"] = EditPanelScheduleTemplateTool.ExecuteAsync,
            ["list_single_line_graphics"] = ListSingleLineGraphicsTool.ExecuteAsync,
            ["list_single_line_types"] = ListSingleLineGraphicTypesTool.ExecuteAsync,
            ["set_single_line_graphics"] = SetSingleLineGraphicsTool.ExecuteAsync,
            ["list_wire_sizes"] = ListWireSizesTool.ExecuteAsync,
            ["list_conduit_sizes"] = ListConduitSizesTool.ExecuteAsync,
            ["list_transformer_ocp_sizes"] = ListTransformerOcpSizesTool.ExecuteAsync,
            ["list_wire_ampacities"] = ListWireAmpacitiesTool.ExecuteAsync,
            ["list_conduit_types"] = ListConduitTypesTool.ExecuteAsync,
            ["list_cable_tray_types"] = ListCableTrayTypesTool.ExecuteAsync,
            ["insert_conduits"] = InsertConduitsTool.ExecuteAsync,
            ["insert_cable_trays"] = InsertCableTraysTool.ExecuteAsync,
            ["set_conduits"] = SetConduitsTool.ExecuteAsync,
            ["set_cable_trays"] = SetCableTraysTool.ExecuteAsync,
            ["resize_fittings"] = ResizeFittingsTool.ExecuteAsync,
            ["connect_runs"] = ConnectRunsTool.ExecuteAsync,
            ["split_run"] = SplitRunTool.ExecuteAsync,
            ["get_connectors"] = GetConnectorsTool.ExecuteAsync,
            ["find_open_connectors"] = FindOpenConnectorsTool.ExecuteAsync,
            ["disconnect_connectors"] = DisconnectConnectorsTool.ExecuteAsync,
            ["revit_trace_mep_network"] = TraceMepNetworkTool.ExecuteAsync,
            ["generate_one_line"] = GenerateOneLineTool.ExecuteAsync,
            ["generate_riser"] = GenerateRiserTool.ExecuteAsync,
            ["insert_link"] = InsertLinkTool.ExecuteAsync,
            ["describe_one_line_view"] = DescribeOneLineViewTool.ExecuteAsync,
            ["find_one_line_issues"] = FindOneLineIssuesTool.ExecuteAsync,
            ["list_feeder_graphics"] = ListFeederGraphicsTool.ExecuteAsync,
            ["list_coordination_graphs"] = ListCoordinationGraphsTool.ExecuteAsync,
        });

        /// <summary>
        /// Adds a forwarding entry for each combined tool to the plain-tool table and returns that
        /// same dictionary, which becomes Handlers. It reads OpHandlers, which works only because
        /// OpHandlers is declared above Handlers in this file. Static field initializers run in
        /// textual order, so with the two swapped OpHandlers would still be null here and the loop
        /// would throw during type initialization.
        /// </summary>
        private static Dictionary<string, Handler> WithOpTools(Dictionary<string, Handler> handlers)
        {
            // A combined tool's name must not also appear among the plain tools. Add throws on
            // such a clash, and as in Ops that fails the initialization of the whole type.
            foreach (var tool in OpHandlers)
            {
                // Copied into locals declared inside the loop body, so each forwarding lambda
                // captures its own tool's name and op table. For example, the edit_family entry
                // closes over "edit_family" and its nine ops.
                string name = tool.Key;
                // The op table is captured by reference; it is the same dictionary exposed as
                // OpHandlers, not a copy.
                var ops = tool.Value;
                // The forwarder passes the raw args through unchanged. OpTool.RunAsync receives
                // the tool name, the args and this tool's op table and dispatches among those ops,
                // so a combined tool's Handlers entry never names an op tool class itself.
                handlers.Add(name, a => OpTool.RunAsync(name, a, ops));
            }
            // The input dictionary itself comes back, now holding the plain and combined tools
            // together.
            return handlers;
        }
    }
}
