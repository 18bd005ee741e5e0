/*
 * Tree node that also carries a bitmap in Icon; the node only stores it and draws nothing itself.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ADConfigWizard
{
    public class CustomIconTreeNode : TreeNode
    {
        public Bitmap Icon
        {
            get;
            set;
        }

        public CustomIconTreeNode()
            : base()
        {
        }

        public CustomIconTreeNode(string text)
            :base(text)
        {
        }
    }
}
