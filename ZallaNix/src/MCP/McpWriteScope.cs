/*
 * Wraps model edits so that Revit warnings and dialogs are suppressed and recorded for the scope's
 * lifetime. Write runs the caller's work in one transaction inside a transaction group. It
 * regenerates and commits, then assimilates the group into a single undo step and attaches the
 * intercepted warnings and dialog details to the returned JSON. A commit Revit rolls back, or any
 * exception, rolls the group back and surfaces as an McpException.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal sealed class McpWriteScope : IDisposable
    {
        private readonly SuppressRevitWarnings _warnings;
        private readonly SuppressRevitDialogs _dialogs;

        public McpWriteScope(UIApplication uiapp, int dialogResult = (int)System.Windows.Forms.DialogResult.OK)
        {
            // Warnings are deleted as well as recorded, so they do not stop the commit.
            _warnings = new SuppressRevitWarnings(uiapp?.Application, true);
            _dialogs = new SuppressRevitDialogs(uiapp, dialogResult);
        }

        public Func<string, bool> ResolveErrorsWhere
        {
            get => _warnings.ResolveErrorsWhere;
            set => _warnings.ResolveErrorsWhere = value;
        }

        public IReadOnlyList<string> InterceptedMessages => _warnings.InterceptedMessages;

        public void AttachWarnings(JObject result)
        {
            _warnings.AttachWarnings(result);
            _dialogs.AttachWarnings(result);
        }

        /// <summary>
        /// A status other than Committed throws, carrying the status and the warnings collected so
        /// far; the caller's rollback handling then takes over.
        /// </summary>
        public void Commit(Transaction t, string what)
        {
            TransactionStatus st = t.Commit();
            if (st == TransactionStatus.Committed) return;

            var data = new JObject
            {
                ["kind"]   = "TransactionRolledBack",
                ["status"] = st.ToString()
            };
            AttachWarnings(data);
            throw new McpException(McpErrorCodes.ServerError,
                string.Format("Revit rolled back '{0}' ({1}) — usually an error it could not resolve (see warnings); nothing was changed.", what, st),
                data);
        }

        public static JObject Write(UIApplication uiapp, Document doc, string name, Func<JObject> work)
        {
            McpWriteScope scope = null;
            // The scope is disposed last, so both handlers stay attached while the group is rolled
            // back.
            using (scope = new McpWriteScope(uiapp))
            {
                using (var group = new TransactionGroup(doc, name))
                {
                    group.Start();
                    try
                    {
                        JObject result;
                        using (var t = new Transaction(doc, name))
                        {
                            t.Start();
                            result = work();
                            doc.Regenerate();
                            scope.Commit(t, name);
                        }
                        // Assimilate merges the group into one undo entry under the given name.
                        group.Assimilate();
                        scope.AttachWarnings(result);
                        return result;
                    }
                    catch (McpException)
                    {
                        // McpExceptions, including the one Commit throws on a rollback, pass
                        // through unchanged once the group is rolled back.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are wrapped, keeping only the message; rollback
                        // failures are swallowed so the wrapped error still reaches the caller.
                        try { group.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ServerError,
                            $"{name} failed; nothing was changed (rolled back): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            }
        }

        public void Dispose()
        {
            // The finally block still unhooks the warnings handler if removing the dialog handler
            // throws.
            try { _dialogs.Dispose(); }
            finally { _warnings.Dispose(); }
        }
    }
}
