/*
 * Adapts a delegate to Revit's IExternalEventHandler: Initialize stores the action and the name,
 * and Execute later runs that action with the UIApplication.
 */
using System;
using Autodesk.Revit.UI;

namespace ZallaNix.Utilities.Shared
{
    public class ExternalEventWrapper : IExternalEventHandler
    {
        private string _name;
        private Action<UIApplication> _action;

        public void Initialize(Action<UIApplication> action, string name)
        {
            _action = action;
            _name = name;
        }

        public string GetName() => _name ?? "DorleRa EventWrapper";

        /// <summary>
        /// Exceptions are caught and shown in a TaskDialog instead of propagating; with no action
        /// set, Execute does nothing.
        /// </summary>
        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                _action?.Invoke(app);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("DorleRa", $"Error: {ex.Message}");
            }
        }
    }
}
