/*
 * Defines a tree as a node whose root value is optionally given.
 */
namespace MountToolLib.Tree
{
    public class Tree<T> : TreeNode<T> where T:TreeNode<T> {
        public Tree(){}
        public Tree(T RootNodeValue) {
            this.NodeValue = RootNodeValue;
        }
    }
}
