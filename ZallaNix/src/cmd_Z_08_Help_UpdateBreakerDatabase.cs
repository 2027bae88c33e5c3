/*
 * Calls TimeCurrentCurve.UpdateBreakerDatabase after arming analytics. There is no try block, so
 * any exception leaves Execute without passing through HandleException, and Result.Succeeded is
 * returned only when the update returns.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
  [Transaction(TransactionMode.Manual)]
  public class cmd_Z_08_Help_UpdateBreakerDatabase : IExternalCommand
  {
    public static string name = "Update Breaker Database";

    public Result Execute(ExternalCommandData commandData,
                          ref string message,
                          ElementSet elements)
    {
      using (DMAnalytics.BeginCommand())
      {
        DMAnalytics.ArmCommand(name);
        TimeCurrentCurve.UpdateBreakerDatabase();

        return Result.Succeeded;
      }
    }
  }
}
