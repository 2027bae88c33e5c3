/*
 * Overrides a TreeView so that a double-click does not expand or collapse nodes. The double-click
 * event is passed on only when it lands inside the node's own bounds, so CalculatePartForm's
 * handler never runs for clicks on the expand glyph.
 */
using System.Windows.Forms;

namespace ZallaNix
{
    public class TreeViewNoExpand : TreeView
    {
        protected override void DefWndProc(ref Message m)
        {
            if (m.Msg == 0x203)
            {
                // ignore double-click expanding children
                return;
            }

            base.DefWndProc(ref m);
        }

        protected override void OnNodeMouseDoubleClick(TreeNodeMouseClickEventArgs e)
        {
            if (e.X < e.Node.Bounds.Left || e.X > e.Node.Bounds.Right)
            {
                // ignore +/- double-click
                return;
            }

            base.OnNodeMouseDoubleClick(e);
        }
    }
}
