/*
 * Implements a generic tree whose nodes keep parent and child links in step. Setting Parent
 * removes the node from its old parent's Children and adds it to the new one. TreeNodeList.Add
 * appends the node and then sets its Parent, and the setter sees the node already listed and does
 * not add it again. Root follows parent links upward.
 */
using System;
using System.Collections.Generic;

namespace MountToolLib.Tree
{
    public class TreeNode<T>  where  T : TreeNode<T>  
    {
        #region F I E L D S

        private TreeNode<T> parent;
        private TreeNodeList<T> children;
        private T nodeValue;

        #endregion

        #region P R O P E R T I E S

        public TreeNode() {
            this.NodeValue = default(T);
            this.Parent = null;
            this.Children = new TreeNodeList<T>(this);
        }

        public TreeNode(T NodeValue) {
            this.NodeValue = NodeValue;
            this.Parent = null;
            this.Children = new TreeNodeList<T>(this);
        }

        public TreeNode(T NodeValue, TreeNode<T> Parent) {
            this.NodeValue = NodeValue;
            this.Parent = Parent;
            this.Children = new TreeNodeList<T>(this);
        }

        public TreeNode<T> Parent {
            get { return parent; }
            set {
                if (value == parent) return;

                if (parent != null)
                    parent.Children.Remove(this);

                // Guards the re-entrant call: Children.Add itself sets Parent back, and without
                // the Contains check the node would be listed twice.
                if (value != null && !value.Children.Contains(this))
                    value.Children.Add(this);

                parent = value;
            }
        }

        public TreeNode<T> Root {
            get {
                TreeNode<T> Node = this;
                while (Node.Parent != null)
                    Node = Node.Parent;
                return Node;
            }
        }

        public TreeNodeList<T> Children {
            get { return children; }
            private set { children = value; }
        }

        public T NodeValue {
            get { return nodeValue; }
            set { nodeValue = value; }
        }

        #endregion
    }

    public class TreeNodeList<T> : List<TreeNode<T>> where  T : TreeNode<T>
    {
        /// <summary>
        /// The owning node; Add assigns it as the parent of each added node.
        /// </summary>
        public TreeNode<T> Parent;

        public TreeNodeList( TreeNode<T> Parent ) {
            this.Parent = Parent;
        }

        public TreeNode<T> Add(TreeNode<T> Node) {
            // The node is listed before Parent is set, so the Parent setter finds it and skips a
            // second add.
            base.Add( Node );
            Node.Parent = this.Parent;
            return Node;
        }

        public TreeNode<T> Add(T Value) {
            return Add( new TreeNode<T> ( Value ) );
        }

        public override string ToString() {
            return "Count=" + this.Count.ToString();
        }
    }

}
