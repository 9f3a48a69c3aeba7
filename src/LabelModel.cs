/*
 * Builds and maintains the tree of label nodes for the UI: groups at the top, label hierarchies
 * below them, and each node passes renames, moves, deletes, new children and pastes to the data
 * model it reaches through App.Instance. UpdateVisibleTree rebuilds the whole tree from built-in
 * and user labels. It turns each label into a leaf-to-group path and merges that path top-down
 * into a temporary root with AddChilds, carrying over expansion and selection from matching nodes
 * of the previous tree. Nodes are equal by group name or by label, which is how old and new nodes
 * are matched. Four ICommand classes let bound views rename, paste, delete or add children on the
 * node passed as the command parameter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.Serialization.Json;
using System.Windows.Shell;

namespace Drarovia.Scatter {
    public class LabelTreeNode : INotifyPropertyChanged, IEquatable<LabelTreeNode> {

        /// <summary>
        /// Adds a label named "NewLabel" in a group named "NewGroup" to the model, appends an
        /// expanded group node holding that single label node, and puts the group into renaming
        /// mode. The group branch of the Name setter only acts while a group has exactly one child,
        /// which this setup provides.
        /// </summary>
        public static void CreateNewGroup(DataModel dataModel, ObservableRangeCollection<LabelTreeNode> visibleLabels) {
            var groupName = "NewGroup";
            var labelName = "NewLabel";
            var label = DataLabel.Create(groupName, labelName);

            dataModel.CreateLabel(label);
            var node = new LabelTreeNode(groupName);
            // Set through the field, so no IsExpanded notification or upward propagation happens
            // for the new group.
            node.isExpanded = true;
            visibleLabels.Add(node);
            var childNode = new LabelTreeNode(label);
            node.AddChild(childNode);
            node.IsRenaming = true;
        }
        
        /// <summary>
        /// Built-in labels come first, then user labels not already present, so a user label equal
        /// to a built-in one is not added twice.
        /// </summary>
        public static void UpdateVisibleTree(ObservableRangeCollection<LabelTreeNode> visibleLabels, IList<DataLabel> userLabels) {
            var groups = new List<DataLabel>(DataLabel.BuiltInLabels);
            foreach (var label in userLabels) {
                if (!groups.Contains(label)) {
                    groups.Add(label);
                }
            }

            var tempRoot = new LabelTreeNode();
            // Wraps the current visible collection in a throwaway node so the old top level can be
            // searched like any node's children.
            var origParentNode = new LabelTreeNode { children = visibleLabels };
            foreach (var label in groups) {
                // CreateNodes yields the leaf first and the group last, so path.Count - 1 is the
                // group's index and AddChilds walks from the group down to the leaf.
                var path = CreateNodes(label).ToList();
                tempRoot.AddChilds(path, path.Count - 1, origParentNode);
            }
            // Replaces the visible content in one step; every node in it is newly created, with
            // state copied from its old counterpart.
            visibleLabels.SetContent(tempRoot.Children);
        }

        /// <summary>
        /// Places path[pos] under this node unless an equal child already exists, then recurses
        /// with pos - 1 into that child, so labels sharing a group or parent merge into one branch.
        /// oldParentNode is the matching node one level up in the previous tree, or null once that
        /// tree has no match, and recursion ends when pos drops below 0.
        /// </summary>
        private void AddChilds(IList<LabelTreeNode> path, int pos, LabelTreeNode oldParentNode) {
            if (pos < 0) {
                return;
            }
            
            var node = path[pos];
            LabelTreeNode oldNode = null;

            // find the old node in the old list
            if (oldParentNode != null) {
                // IndexOf relies on Equals, so a freshly created node finds its previous
                // counterpart by group name or label.
                var oldPos = oldParentNode.Children.IndexOf(node);
                if (oldPos >= 0) {
                    oldNode = oldParentNode.Children[oldPos];
                }
            }

            // check whether node exists in new list
            int existingPos = children.IndexOf(node);
            // An equal node added by an earlier label's path is reused and the new one from this
            // path is dropped; its state was copied when it was first inserted.
            if (existingPos >= 0) {
                children[existingPos].AddChilds(path, pos - 1, oldNode);
                return;
            }

            // insert node sorted
            var insertionPos = children.Count;
            // Label nodes go before the first sibling whose label compares greater, keeping label
            // siblings sorted; group nodes are appended, so groups keep the order in which they
            // first appear.
            if (node.IsLabel) {
                insertionPos = 0;
                for (; insertionPos < children.Count; insertionPos++) {
                    if (children[insertionPos].Label.CompareTo(node.Label) > 0) {
                        break;
                    }
                }
            }
            InsertChild(insertionPos, node);

            // copy state
            if (oldNode != null) {
                node.isExpanded = oldNode.isExpanded;
                node.isSelected = oldNode.isSelected;
            }

            // The next level searches the old node's children, or nothing when this node had no
            // counterpart.
            node.AddChilds(path, pos - 1, oldNode);
        }

        public event PropertyChangedEventHandler PropertyChanged;


        private string group;
        private DataLabel label;
        private string name;
        private LabelTreeNode parent;
        private bool isExpanded;
        private bool isSelected;
        private bool isRenaming;
        private bool isCurrentLabel;

        /// <summary>
        /// Example: a label b whose parent is a, in group G, yields nodes for b, a, then G.
        /// </summary>
        private static IEnumerable<LabelTreeNode> CreateNodes(DataLabel label) {
            yield return new LabelTreeNode(label);
            for (var l = label.Parent; l != null; l = l.Parent) {
                yield return new LabelTreeNode(l);
            }
            yield return new LabelTreeNode(label.Group);
        }

        /// <summary>
        /// Read on every access, so each node uses whatever model the app holds at call time.
        /// </summary>
        private DataModel DataModel {
            get { return App.Instance.DataModel; }
        }

        private ObservableRangeCollection<LabelTreeNode> children = new ObservableRangeCollection<LabelTreeNode>();

        /// <summary>
        /// Root node named "Labels" and expanded; it is neither a group nor a label, and
        /// UpdateVisibleTree uses it as a temporary container.
        /// </summary>
        private LabelTreeNode() {
            this.name = "Labels";
            this.isExpanded = true;
        }

        /// <summary>
        /// Group node; only the group equal to DataLabel.GROUP_FOLDER starts expanded.
        /// </summary>
        private LabelTreeNode(string group) {
            this.group = group;
            this.name = group;
            if (DataLabel.GROUP_FOLDER.Equals(group)) {
                isExpanded = true;
            }
        }

        /// <summary>
        /// Each label node listens to the model's PropertyChanged through a weak event, so nodes
        /// from earlier rebuilds can be collected.
        /// </summary>
        private LabelTreeNode(DataLabel label) {
            this.label = label;
            this.name = label.Name;
            this.isCurrentLabel = label.Equals(DataModel.CurrentLabel);
            // The constructor sets the initial IsCurrentLabel value and the handler keeps it
            // current; string.Empty subscribes to every property name, so the handler filters for
            // itself.
            PropertyChangedEventManager.AddHandler(DataModel, DataModel_PropertyChanged, string.Empty);
        }
        
        /// <summary>
        /// Reacts only on label nodes and only to CurrentLabel changes. Because the setter ignores
        /// unchanged values, typically only the previous and new current nodes raise
        /// IsCurrentLabel.
        /// </summary>
        private void DataModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (label != null && "CurrentLabel".Equals(e.PropertyName)) {
                IsCurrentLabel = label.Equals(DataModel.CurrentLabel);
            }
        }

        /// <summary>
        /// Setting parent here is what lets Delete and IsExpanded reach the parent node.
        /// </summary>
        private void AddChild(LabelTreeNode child) {
            children.Add(child);
            child.parent = this;
        }

        /// <summary>
        /// Same as AddChild, but at a given index; AddChilds uses it to keep siblings in order.
        /// </summary>
        private void InsertChild(int index, LabelTreeNode child) {
            children.Insert(index, child);
            child.parent = this;
        }

        private readonly ICommand renameCommand = new LabelNodeRenameCommand();
        private readonly ICommand pasteCommand = new LabelNodePasteCommand();
        private readonly ICommand deleteCommand = new LabelNodeDeleteCommand();
        private readonly ICommand newCommand = new LabelNodeNewCommand();

        public ICommand RenameCommand {
            get { return renameCommand; }
        }

        public ICommand PasteCommand {
            get { return pasteCommand; }
        }

        public ICommand DeleteCommand {
            get { return deleteCommand; }
        }

        public ICommand NewCommand {
            get { return newCommand; }
        }

        /// <summary>
        /// The group field is set only by the group constructor and the Name setter, so the root
        /// node reports false here and for IsLabel.
        /// </summary>
        public bool IsGroup {
            get { return group != null; }
        }
        
        public ImageSource IconSource {
            get { return IsLabel ? Label.Icon : null; }
        }

        public bool IsLabel {
            get { return Label != null; }
        }

        /// <summary>
        /// Will be non-null if and only if IsLabel is true.
        /// </summary>
        public DataLabel Label {
            get { return label; }
        }

        /// <summary>
        /// Blank values and RenameTextBox.Null change nothing. For a label node, the label is
        /// replaced by its renamed copy and the model renames the old one. For a group with exactly
        /// one child, that child's label is recreated in the new group and moved in the model. For
        /// example, renaming NewGroup to Work moves NewLabel to DataLabel.Create("Work",
        /// "NewLabel"). Groups with any other child count keep their name.
        /// </summary>
        public string Name {
            get { return name; }
            set {
                if (!string.IsNullOrWhiteSpace(value) && !RenameTextBox.Null.Equals(value)) {
                    // Trimmed, so surrounding spaces never become part of a label or group name.
                    string newName = value.Trim();
                    if (IsLabel) {
                        // The previous label is kept because the model needs it to find the entry
                        // being renamed.
                        var oldLabel = label;
                        label = label.RenameTo(newName);
                        DataModel.RenameLabel(oldLabel, newName);
                        name = newName;
                        OnPropertyChanged("Name");
                    }
                    else if (IsGroup && Children.Count == 1) {
                        var oldLabel = Children[0].Label;
                        var newLabel = DataLabel.Create(newName, oldLabel.Name);
                        // Set through the child's field; the child's name stays the same because
                        // only its group changed.
                        Children[0].label = newLabel;
                        DataModel.MoveLabel(oldLabel, newLabel);
                        group = newName;
                        name = newName;
                        OnPropertyChanged("Name");
                    }
                }
                // Runs after every assignment, including rejected ones, so rename mode always
                // ends.
                IsRenaming = false;
            }
        }

        /// <summary>
        /// May only be called if IsLabel is true.
        /// </summary>
        public void Delete() {
            if (IsLabel) {
                DataModel.DeleteLabel(Label);
                // The view observes children, so the node disappears at once; parent is non-null
                // for any node added through AddChild or InsertChild.
                parent.children.Remove(this);
                // A group left empty is taken out of the tree too; groups are the top level of the
                // visible labels, whatever node the tree was built under.
                if (parent.IsGroup && parent.Children.Count == 0) {
                    DataModel.VisibleLabels.Remove(parent);
                }
            }
        }

        /// <summary>
        /// Under a label the new label becomes its child, under a group it becomes a top-level
        /// label of that group, and on the root nothing happens. The new node starts in rename mode
        /// so the user can name it at once.
        /// </summary>
        public void NewChild() {
            string childName = "NewLabel";
            DataLabel newLabel = null;
            if (IsLabel) {
                newLabel = label.CreateChild(childName);
            }
            else if (IsGroup) {
                newLabel = DataLabel.Create(group, childName);
            }

            if (newLabel != null) {
                DataModel.CreateLabel(newLabel);
                // Expanding this node also expands every ancestor, so the new child is visible.
                IsExpanded = true;
                var childNode = new LabelTreeNode(newLabel);
                AddChild(childNode);
                childNode.IsRenaming = true;
            }
        }

        public ObservableRangeCollection<LabelTreeNode> Children {
            get { return children; }
        }
        
        /// <summary>
        /// Only the parent can change the parent of this node.
        /// </summary>
        public LabelTreeNode Parent {
            get { return parent; }
            private set { this.parent = value; }
        }

        /// <summary>
        /// Setting true climbs the parent chain recursively and expands every ancestor, even when
        /// this node was already expanded; setting false affects only this node.
        /// </summary>
        public bool IsExpanded {
            get { return isExpanded; }
            set {
                if (value != isExpanded) {
                    this.isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
                if (isExpanded && parent != null) {
                    parent.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Deselecting never clears CurrentLabel, and selecting a group or the root leaves it
        /// unchanged.
        /// </summary>
        public bool IsSelected {
            get { return isSelected; }
            set {
                if (value != isSelected) {
                    // Selecting a label node makes its label current; the model's change event
                    // then updates IsCurrentLabel on all label nodes.
                    if (label != null && value) {
                        DataModel.CurrentLabel = label;
                    }
                    this.isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsRenaming {
            get { return isRenaming; }
            set {
                if (value != isRenaming) {
                    this.isRenaming = value;
                    OnPropertyChanged("IsRenaming");
                }
            }
        }

        public bool IsCurrentLabel {
            get { return isCurrentLabel; }
            set {
                if (isCurrentLabel != value) {
                    this.isCurrentLabel = value;
                    OnPropertyChanged("IsCurrentLabel");
                }
            }
        }
        
        protected virtual void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only label nodes accept general pasted data; the model decides which formats qualify.
        /// </summary>
        public bool CanPasteData(IDataObject data) {
            return IsLabel && DataModel.CanPasteData(data);
        }

        /// <summary>
        /// The clipboard label path is parsed back into a DataLabel. Onto a label it must be in the
        /// same group and not be the target itself. Onto a group it must be in that group and not
        /// already be a top-level label there. Moves across groups are never accepted.
        /// </summary>
        public bool CanPasteLabel(IDataObject data) {
            if (data.GetDataPresent(DataModel.DataLabelClipboardData)) {
                var newLabel = DataLabel.Create(data.GetData(DataModel.DataLabelClipboardData) as string);
                if (IsLabel) {
                    return !newLabel.Equals(Label) && newLabel.Group.Equals(Label.Group);
                }
                else if (IsGroup) {
                    return newLabel.Group.Equals(group) && !newLabel.Equals(DataLabel.Create(group, newLabel.Name));
                }
            }
            return false;
        }

        /// <summary>
        /// Copied labels become a child of the target label or a top-level label of the target
        /// group, and labels from another group are ignored. Any other data is pasted into the
        /// target label by the model, and groups ignore it.
        /// </summary>
        public void PasteData(IDataObject data) {
            if (data.GetDataPresent(DataModel.DataLabelClipboardData)) {
                var newLabel = DataLabel.Create(data.GetData(DataModel.DataLabelClipboardData) as string);
                if (IsLabel) {
                    if (newLabel.Group.Equals(Label.Group)) {
                        DataModel.MoveLabel(newLabel, Label.CreateChild(newLabel.Name));
                    }
                }
                else if (IsGroup) {
                    if (newLabel.Group.Equals(group)) {
                        DataModel.MoveLabel(newLabel, DataLabel.Create(group, newLabel.Name));
                    }
                }
            }
            else if (IsLabel) {
                DataModel.PasteData(Label, data);
            }
        }

        /// <summary>
        /// Only user-defined labels can be copied; the data holds the label's Path under the
        /// model's label format, which CanPasteLabel and PasteData parse back. Built-in labels,
        /// groups and the root return null.
        /// </summary>
        public DataObject CreateClipboardData() {
            if (IsLabel && !Label.IsBuiltIn) {
                var result = new DataObject();
                result.SetData(DataModel.DataLabelClipboardData, Label.Path);
                return result;
            }
            else return null;
        }

        public override string ToString() {
            return Name;
        }

        #region IEquatable<LabelTreeNode>

        /// <summary>
        /// Group nodes match by group name and label nodes by label; a node with neither matches no
        /// node.
        /// </summary>
        public bool Equals(LabelTreeNode node) {
            if (group != null && group.Equals(node.group)) {
                return true;
            }
            if (label != null && label.Equals(node.label)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delegates to the typed Equals on the argument, so both overloads use the same rule.
        /// </summary>
        public override bool Equals(object obj) {
            var node = obj as LabelTreeNode;
            return node != null && node.Equals(this);
        }

        #endregion

    }

    /// <summary>
    /// Pastes the system clipboard into the node given as the parameter; enabled only for label
    /// nodes.
    /// </summary>
    public class LabelNodePasteCommand : ICommand {
        public void Execute(object parameter) {
            if (CanExecute(parameter)) {
                var node = parameter as LabelTreeNode;
                node.PasteData(Clipboard.GetDataObject());
            }
        }

        public bool CanExecute(object parameter) {
            var node = parameter as LabelTreeNode;
            return node != null && node.IsLabel;
        }

        public event EventHandler CanExecuteChanged;
    }

    /// <summary>
    /// Enabled only for user-defined labels; it only opens rename mode, and the Name setter closes
    /// it.
    /// </summary>
    public class LabelNodeRenameCommand : ICommand {
        public void Execute(object parameter) {
            if (CanExecute(parameter)) {
                var node = parameter as LabelTreeNode;
                node.IsRenaming = true;
            }
        }

        public bool CanExecute(object parameter) {
            var node = parameter as LabelTreeNode;
            return node != null && node.IsLabel && !node.Label.IsBuiltIn;
        }

        public event EventHandler CanExecuteChanged;
    }

    /// <summary>
    /// Asks a Yes/No question showing the label's path and deletes only on Yes; built-in labels are
    /// excluded.
    /// </summary>
    public class LabelNodeDeleteCommand : ICommand {
        public void Execute(object parameter) {
            if (CanExecute(parameter)) {
                var node = parameter as LabelTreeNode;
                var result = MessageBox.Show(string.Format("Really delete label '{0}'?", node.Label.Path), "Delete Label", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) {
                    node.Delete();
                }
            }
        }

        public bool CanExecute(object parameter) {
            var node = parameter as LabelTreeNode;
            return node != null && node.IsLabel && !node.Label.IsBuiltIn;
        }

        public event EventHandler CanExecuteChanged;
    }

    /// <summary>
    /// Enabled for any node; NewChild does nothing for a node that is neither a label nor a group.
    /// </summary>
    public class LabelNodeNewCommand : ICommand {
        public void Execute(object parameter) {
            if (CanExecute(parameter)) {
                var node = parameter as LabelTreeNode;
                node.NewChild();
            }
        }

        public bool CanExecute(object parameter) {
            return parameter is LabelTreeNode;
        }

        public event EventHandler CanExecuteChanged;
    }
}
