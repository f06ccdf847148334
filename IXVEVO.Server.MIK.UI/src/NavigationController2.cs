using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace IXVEVO.Server.MIK.UI
{
    /// <summary>
    /// One page of the wizard: its menu entry and its control.
    /// </summary>
    public class NavigationNode2
    {
        public string Title { get; set; }
        public System.Drawing.Image Icon { get; set; }
        public UserControl PageControl { get; set; }
        public NavigationNode2 Parent { get; set; }
        public List<NavigationNode2> Children { get; set; }
        /// <summary>Left out of the menu; the wizard still selects it itself.</summary>
        public bool Hide { get; set; }
        /// <summary>Left out of Back and Next.</summary>
        public bool Exclude { get; set; }
    }

    /// <summary>
    /// The wizard's pages in order, each node followed by its children, and the one shown.
    /// </summary>
    public class NavigationController2
    {
        private NavigationNode2 selectedNode;

        public List<NavigationNode2> Nodes { get; } = new List<NavigationNode2>();

        public event Action<NavigationNode2> SelectedNodeChanged;

        public List<NavigationNode2> AllNodes
        {
            get { return Nodes.SelectMany(Flatten).ToList(); }
        }

        /// <summary>
        /// The page controls in node order, as a new list on each read.
        /// </summary>
        public List<UserControl> PageControls
        {
            get { return AllNodes.Select(node => node.PageControl).ToList(); }
        }

        public NavigationNode2 SelectedNode
        {
            get { return selectedNode; }
            set
            {
                selectedNode = value;
                SelectedNodeChanged?.Invoke(value);
            }
        }

        public NavigationNode2 GetNextNode()
        {
            return Step(1);
        }

        public NavigationNode2 GetPreviousNode()
        {
            return Step(-1);
        }

        /// <summary>
        /// The nearest node in the given direction that is not excluded, or null at either end.
        /// </summary>
        private NavigationNode2 Step(int direction)
        {
            List<NavigationNode2> nodes = AllNodes;
            for (int i = nodes.IndexOf(selectedNode) + direction; i >= 0 && i < nodes.Count; i += direction)
            {
                if (!nodes[i].Exclude)
                {
                    return nodes[i];
                }
            }
            return null;
        }

        private static IEnumerable<NavigationNode2> Flatten(NavigationNode2 node)
        {
            yield return node;
            foreach (NavigationNode2 child in node.Children ?? new List<NavigationNode2>())
            {
                foreach (NavigationNode2 descendant in Flatten(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
