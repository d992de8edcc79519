/*
 * Implements the parent-child tree that the window controls build on. Each node takes an id from a
 * static counter and keeps an ordered children list. add_child and insert_child set the child's
 * parent, and clear disposes the removed children, clearing controls recursively. Flatten walks
 * the tree depth-first, yielding each parent before its children, and can order siblings by a key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PELRILOR.Windows
{
    [System.Serializable]
    public class TreeNode
    {
        /// <summary>
        /// The counter is shared by all nodes and is not synchronized. Ids start at 0 and increase
        /// by one per construction.
        /// </summary>
        static int last_id = 0;
        public List<TreeNode> children;
        public int id;

        private TreeNode _parent;
        public virtual TreeNode parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
        

        public TreeNode()
        {
            this.id = last_id++;
            this.children = new List<TreeNode>();
        }

        /// <summary>
        /// Adding the same node twice throws InvalidOperationException. A node that already has
        /// another parent is not removed from that parent's list.
        /// </summary>
        internal void add_child(TreeNode threeNode)
        {
            if (this.children.Contains(threeNode))
            {
                throw new System.InvalidOperationException();
            }
            this.children.Add(threeNode);
            threeNode.parent = this;
        }

        /// <summary>
        /// With search_recursive, the node is also removed from each direct child's list. This goes
        /// only one level down, because the nested calls use the default false.
        /// </summary>
        internal virtual void remove_child(TreeNode threeNode, bool search_recursive = false)
        {
            if (this.children.Contains(threeNode))
            {
                threeNode.parent = null;
                this.children.Remove(threeNode);
            }
            if (search_recursive)
            {
                foreach (var child in this.children)
                {
                    child.remove_child(threeNode);
                }
            }
        }
        
        /// <summary>
        /// Each node produces one line, indented by one tab per depth level and prefixed with "+".
        /// Because base here is object, each line shows the type name.
        /// </summary>
        public string ToString(int numTabs)
        {
            var prefix = "";
            for (var i = 0; i < numTabs; i++)
            {
                prefix += "\t";
            }

            var patriline = string.Format("\n{0}+{1}", prefix, base.ToString());
            foreach (var child in this.children)
            {
                patriline += child.ToString(numTabs+1);
            }

            return patriline;
        }

        internal TreeNode get_child(int index)
        {
            return this.children[index];
        }
        internal int get_child_index(TreeNode current_node)
        {
            return this.children.IndexOf(current_node);
        }
        /// <summary>
        /// oldIndex is removed before inserting, so newIndex counts positions after the removal.
        /// node is inserted as given, whatever was at oldIndex.
        /// </summary>
        internal void Swap(TreeNode node, int oldIndex, int newIndex)
        {
            this.children.RemoveAt(oldIndex);
            this.children.Insert(newIndex, node);
        }
        /// <summary>
        /// Controls are disposed, detached and cleared recursively, and other IDisposable children
        /// are disposed. A null list is replaced by a copy because children is modified inside the
        /// loop.
        /// </summary>
        internal virtual void clear(List<TreeNode> elements_to_clear = null)
        {
            if (elements_to_clear == null)
            {
                elements_to_clear = this.children.ToList();
            }
            foreach (TreeNode item in elements_to_clear)
            {
                if (item is Control)
                {
                    (item as Control).dispose();
                    (item as Control).parent = null;
                    (item as Control).clear();
                }
                else if (item is System.IDisposable)
                {
                    (item as System.IDisposable).Dispose();
                }
                this.children.Remove(item);
            }
        }

        /// <summary>
        /// This throws when the node has no parent.
        /// </summary>
        internal int index_on_parent()
        {
            return this.parent.get_child_index(this);
        }

        /// <summary>
        /// Nodes are yielded lazily. A selector sorts siblings ascending by its key at each level,
        /// so a root with children B(2) and A(1) yields root, then A's subtree, then B's.
        /// </summary>
        public IEnumerable<TreeNode> Flatten(System.Func<TreeNode, int> selector = null)
        {
            yield return this;
            foreach (var child in selector == null ? (IEnumerable<TreeNode>)this.children : this.children.OrderBy(selector))
            {
				foreach (var grandchild in child.Flatten(selector))
				{
					yield return grandchild;
				}
            }
        }

        /// <summary>
        /// The index is read before removal. If old_child was last, the index equals the new count
        /// and new_child is appended through add_child; otherwise it goes back into the same
        /// position.
        /// </summary>
        internal void replace_child(TreeNode old_child, TreeNode new_child)
        {
            var index = old_child.index_on_parent();
            this.children.RemoveAt(index);
            if (index >= this.children.Count)
            {
                this.add_child(new_child);
            }
            else
            {
                this.insert_child(index, new_child);
            }
        }

        /// <summary>
        /// Unlike add_child, this makes no duplicate check.
        /// </summary>
        internal void insert_child(int index_of_child, TreeNode new_child)
        {
            this.children.Insert(index_of_child, new_child);
            new_child.parent = this;
        }
    }
}
