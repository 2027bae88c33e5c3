/*
 * Tree-node view model for breaker groups: each node wraps one BreakerGroup and an observable list
 * of child nodes. The current selection is a single static item shared by all nodes. Marking a
 * node IsSelected stores it there, and a change of that static value raises the static
 * BreakerGroup2TreeSelectionChanged callback. Equality and hashing go through the wrapped group,
 * so two nodes wrapping the same group count as one node in the operators and in the selection
 * check.
 */
using System;
using System.Collections.ObjectModel;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    public class SelectBreakerCurveViewModelTreeItem : ViewModelBase, IEquatable<SelectBreakerCurveViewModelTreeItem>
    {
        public SelectBreakerCurveViewModelTreeItem()
        {
            InfoBreakerGroup = new SelectBreakerCurveModel.BreakerGroup();
            BreakerGroupLeaves = new ObservableCollection<SelectBreakerCurveViewModelTreeItem>();
        }
        public override string ToString()
        {
            return InfoBreakerGroup.sName;
        }

        public ObservableCollection<SelectBreakerCurveViewModelTreeItem> BreakerGroupLeaves { get; set; }
        bool isSelected;
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                // The guard stops a loop: setting true assigns SelectedBreakerGroup, whose setter
                // sets IsSelected true again on this node, and that call returns here. Setting
                // false leaves SelectedBreakerGroup as it was.
                if (value != isSelected)
                {
                    isSelected = value;
                    if (isSelected)
                        SelectedBreakerGroup = this;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }


        bool isExpanded;
        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (value != isExpanded)
                {
                    isExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                }
            }
        }

        public SelectBreakerCurveModel.BreakerGroup InfoBreakerGroup { get; set; }

        /// <summary>
        /// Created when the type is first used, so SelectedBreakerGroup starts as an empty node
        /// rather than null.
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
                // Uses the overloaded operator, so a node wrapping the same group as the current
                // one counts as no change and raises no callback.
                if (selectedBreakerGroup != value)
                {
                    selectedBreakerGroup = value;
                    value.IsSelected = true;

                    if (BreakerGroup2TreeSelectionChanged != null)
                        BreakerGroup2TreeSelectionChanged();
                }
            }
        }
        public static Action BreakerGroup2TreeSelectionChanged { get; set; }

        #region Operators

        public bool Equals(SelectBreakerCurveViewModelTreeItem other)
        {
            if (other == null) return false;
            // Compares the wrapped groups with the BreakerGroup type's own == operator.
            if (InfoBreakerGroup == other.InfoBreakerGroup)
                return true;

            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            SelectBreakerCurveViewModelTreeItem objAsPart = obj as SelectBreakerCurveViewModelTreeItem;
            if (objAsPart == null) return false;
            else return Equals(objAsPart);
        }

        public override int GetHashCode()
        {
            // Kept in step with Equals: the hash comes only from the wrapped group, and a node
            // with no group hashes to 0.
            if (InfoBreakerGroup == null)
                return 0;
            else
                return InfoBreakerGroup.GetHashCode();
        }

        public static bool operator ==(SelectBreakerCurveViewModelTreeItem treeItem1, SelectBreakerCurveViewModelTreeItem treeItem2)
        {
            // Casting to object avoids calling this operator again; when either side is null, the
            // result is true only if both are.
            if ((object)treeItem1 == null || ((object)treeItem2) == null)
                return Object.Equals(treeItem1, treeItem2);

            return treeItem1.Equals(treeItem2);
        }

        public static bool operator !=(SelectBreakerCurveViewModelTreeItem treeItem1, SelectBreakerCurveViewModelTreeItem treeItem2)
        {
            return !(treeItem1 == treeItem2);
        }

        #endregion
    }
}
