// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.UI
{
    public class RevitCommandId
    {
        private RevitCommandId(PostableCommand command)
        {
            Command = command;
        }

        public PostableCommand Command { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId(postableCommand);
    }
}
