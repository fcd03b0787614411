/*
 * Tests that a node's Parent, its parent's Children and the shared Root stay consistent when a
 * node is created under a parent and when it is moved to another parent.
 */
using MountToolLib.Tree;
using Xunit;

namespace MountToolLib.Tests
{
    public class TreeTests
    {
        private class Folder : TreeNode<Folder>
        {
        }

        [Fact]
        public void NodesKeepParentAndChildrenInStep()
        {
            Tree<Folder> tree = new Tree<Folder>();
            TreeNode<Folder> a = tree.Children.Add(new TreeNode<Folder>());
            TreeNode<Folder> b = tree.Children.Add(new TreeNode<Folder>());
            // The test expects the second constructor argument to become the leaf's parent and to
            // add the leaf to a's children.
            TreeNode<Folder> leaf = new TreeNode<Folder>(null, a);

            Assert.Same(tree, leaf.Root);
            Assert.Same(a, leaf.Parent);
            Assert.Equal(new[] { leaf }, a.Children);

            // Reassigning Parent must take the leaf out of a's children and add it to b's, while
            // the root stays the same.
            leaf.Parent = b;

            Assert.Empty(a.Children);
            Assert.Equal(new[] { leaf }, b.Children);
            Assert.Same(tree, b.Root);
        }
    }
}
