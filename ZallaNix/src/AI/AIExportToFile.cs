using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.PanelEdit;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.AI
{
    /// <summary>
    /// Export Model as Text: the prompts chosen in AIExportDialog, then every panel as the
    /// describe_electrical_panel JSON, written to one text file for an AI tool.
    /// </summary>
    internal static class AIExportToFile
    {
        public static void Run(Document doc)
        {
            var dialog = new AIExportDialog(doc);
            if (dialog.ShowDialog() != true) return;
            var sfd = new System.Windows.Forms.SaveFileDialog { Filter = "Text files (*.txt)|*.txt", FileName = doc.Title + ".txt" };
            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var sb = new StringBuilder();
            if (dialog.IncludeCompanyPrompt) sb.AppendLine("# Company prompt").AppendLine(dialog.CompanyPrompt).AppendLine();
            if (dialog.IncludeProjectPrompt) sb.AppendLine("# Project prompt").AppendLine(dialog.ProjectPrompt).AppendLine();
            var ids = DistributionEquipment.FindAllPanels(doc).Select(p => p.Id.GetIdValue()).ToList();
            sb.AppendLine("# Electrical model").AppendLine(PanelEditService.DescribeMany(new UIDocument(doc), ids, null, ids.Count).ToString());
            File.WriteAllText(sfd.FileName, sb.ToString());
        }
    }
}
