/*
 * Wraps a breaker group as a node of a selectable tree, with child nodes held in
 * BreakerGroupLeaves. Selection is shared across all nodes through one static item: setting
 * IsSelected to true on a node makes it the static selection, and changing the static selection
 * marks the new node selected and then runs the static BreakerGroup2TreeSelectionChanged callback.
 * Node identity for comparisons, hashing and the operators rests only on the wrapped group,
 * compared with its own ==, not on the node instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ZallaNix.UIForm;

namespace ZallaNix.UIForm
{
    public class SelectBreakerCurveViewModelTreeItem : ViewModelBase, IEquatable<SelectBreakerCurveViewModelTreeItem>
    {
        public SelectBreakerCurveViewModelTreeItem()
        {
            this.InfoBreakerGroup = new SelectBreakerCurveModel.BreakerGroup();
            this.BreakerGroupLeaves = new ObservableCollection<SelectBreakerCurveViewModelTreeItem>();
        }

        public override string ToString()
        {
            return InfoBreakerGroup.sName;
        }

        public ObservableCollection<SelectBreakerCurveViewModelTreeItem> BreakerGroupLeaves { get; set; }

        private bool isSelected = false;
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                if (value != this.isSelected)
                {
                    this.isSelected = value;
                    // Only a change to true updates the shared selection; clearing the flag leaves
                    // SelectedBreakerGroup pointing at this node.
                    if (isSelected)
                    {
                        SelectedBreakerGroup = this;
                    }
                    this.RaisePropertyChanged("IsSelected");
                }
            }
        }

        private bool isExpanded;
        public bool IsExpanded
        {
            get
            {
                return this.isExpanded;
            }
            set
            {
                if (value != this.isExpanded)
                {
                    this.isExpanded = value;
                    this.RaisePropertyChanged("IsExpanded");
                }
            }
        }


        public SelectBreakerCurveModel.BreakerGroup InfoBreakerGroup { get; set; }

        /// <summary>
        /// One selection held for every node in every tree; it starts as a separate new node
        /// wrapping a new group.
        /// </summary>
        public static SelectBreakerCurveViewModelTreeItem selectedBreakerGroup = new SelectBreakerCurveViewModelTreeItem();

        public static SelectBreakerCurveViewModelTreeItem SelectedBreakerGroup
        {
            get
            {
                return selectedBreakerGroup;
            }

            set
            {
                // The overloaded != compares wrapped groups, so a different node holding the same
                // group instance does not replace the selection or fire the callback.
                if (selectedBreakerGroup != value)
                {
                    selectedBreakerGroup = value;
                    // value must not be null, since it is dereferenced here. Storing the field
                    // before this line makes the nested SelectedBreakerGroup assignment made from
                    // IsSelected a no-op, so the two setters do not recurse and the callback runs
                    // once per change.
                    value.IsSelected = true;
                    BreakerGroup2TreeSelectionChanged?.Invoke();
                }
            }
        }

        public static Action BreakerGroup2TreeSelectionChanged { get; set; }


        public bool Equals(SelectBreakerCurveViewModelTreeItem other)
        {
            if (other == null)
                return false;
            else if (this.InfoBreakerGroup == other.InfoBreakerGroup)
                return true;
            else
                return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else
            {
                SelectBreakerCurveViewModelTreeItem temp = (obj as SelectBreakerCurveViewModelTreeItem);
                if (temp == null)
                {
                    return false;
                }
                else
                {
                    return Equals(temp);
                }
            }
        }

        /// <summary>
        /// Hashes the wrapped group, matching Equals so that equal nodes give equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.InfoBreakerGroup == null)
            {
                return 0;
            }
            else
            {
                return InfoBreakerGroup.GetHashCode();
            }
        }


        public static bool operator ==(SelectBreakerCurveViewModelTreeItem treeItem1, SelectBreakerCurveViewModelTreeItem treeItem2)
        {
            // The object casts bypass this operator so it does not call itself; Object.Equals
            // gives true when both are null and false when only one is.
            if ((object)treeItem1 == null || (object)treeItem2 == null)
                return Object.Equals(treeItem1, treeItem2);

            return treeItem1.Equals(treeItem2);
        }

        public static bool operator !=(SelectBreakerCurveViewModelTreeItem treeItem1, SelectBreakerCurveViewModelTreeItem treeItem2)
        {
            return !(treeItem1 == treeItem2);
        }

    }

}
