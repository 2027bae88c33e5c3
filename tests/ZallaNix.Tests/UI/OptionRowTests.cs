/*
 * Each test builds its own model or view model, sets values and checks what it reports, so no test
 * depends on another's state. The option-row tests trace how SetList filters entries and how
 * TakeChanged and IsSavedRow answer. The dialog tests drive properties, validation errors, the OK
 * command and property-change events as a bound view would.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZallaNix.UIForm;

namespace ZallaNix.Tests.UI
{
    /// <summary>Option rows (choice lists, change detection, which rows are saved), the name checks of the new-name dialog, and the parameter value a dialog shows.</summary>
    public class OptionRowTests
    {
        /// <summary>
        /// Keys are typed as object so one list can hold null keys and ints or strings.
        /// </summary>
        static KeyValuePair<object, string> Pair(object key, string text) => new KeyValuePair<object, string>(key, text);

        [Fact]
        public void SetListSkipsNullAndRepeatedKeysAndRepeatedTexts()
        {
            var row = new OptionsRowModel { Key = "iStyle", RowType = OptionsRowType.ComboInt };
            // Trace: (1,"One") is kept; the null key is dropped; (1,"Again") repeats key 1 and
            // (2,"One") repeats text "One", so both are dropped; (3,"Three") is kept and its text
            // selects key 3.
            row.SetList(new[] { Pair(1, "One"), Pair(null, "None"), Pair(1, "Again"), Pair(2, "One"), Pair(3, "Three") }, "Three");

            Assert.Equal(new[] { "One", "Three" }, row.ValuesList);
            Assert.Equal(3, row.GetSelectedKey());
            // A value that matches no text in the list yields no selected key.
            row.Value = "Missing";
            Assert.Null(row.GetSelectedKey());
        }

        [Fact]
        public void TakeChangedReportsEachNewValueOnce()
        {
            var row = new OptionsRowModel { Key = "sGroup", RowType = OptionsRowType.ComboString };
            row.SetList(new[] { Pair("a", "A"), Pair("b", "B") }, "A");
            // Setting the starting value through SetList does not count as a change.
            Assert.False(row.TakeChanged());

            row.Value = "B";
            Assert.True(row.TakeChanged());
            // The change was consumed by the previous call, so it is not reported again.
            Assert.False(row.TakeChanged());

            // An empty value is not reported as a change.
            row.Value = "";
            Assert.False(row.TakeChanged());
        }

        /// <summary>
        /// Header, sub-header and display-only rows are never saved whatever their key; value rows
        /// are saved only when their key is not empty.
        /// </summary>
        [Theory]
        [InlineData(OptionsRowType.Header, "k", false)]
        [InlineData(OptionsRowType.SubHeader, "k", false)]
        [InlineData(OptionsRowType.DisplayCombo, "k", false)]
        [InlineData(OptionsRowType.Percentage, "", false)]
        [InlineData(OptionsRowType.Percentage, "dLimit", true)]
        [InlineData(OptionsRowType.Bool, "bFlag", true)]
        public void OnlyKeyedValueRowsAreSaved(OptionsRowType type, string key, bool saved)
        {
            Assert.Equal(saved, new OptionsRowModel { Key = key, RowType = type }.IsSavedRow);
        }

        [Fact]
        public void NewNameMustBeGivenAndUnusedBeforeOkCloses()
        {
            var vm = new NewGroupViewModel("New Group", new List<string> { "Lighting" }, "");

            vm.GroupName = "";
            Assert.Equal(new[] { "Name cannot be empty." }, vm.GetErrors(nameof(vm.GroupName)).Cast<string>());
            // The existing name is "Lighting", so the duplicate check is expected to ignore case.
            vm.GroupName = "LIGHTING";
            Assert.Equal(new[] { "Name already exists." }, vm.GetErrors(nameof(vm.GroupName)).Cast<string>());
            // While the name has an error, OK leaves the dialog result unset.
            vm.CmdOK.Execute(null);
            Assert.Null(vm.DialogResult);

            vm.GroupName = "Power";
            Assert.False(vm.HasErrors);
            vm.CmdOK.Execute(null);
            Assert.True(vm.DialogResult);
        }

        [Fact]
        public void ListChangeNoticeShowsTheNewList()
        {
            var vm = new SelectFromListViewModel(new SelectFromListModel());
            vm.TheList = new List<object> { "A" };
            var second = new List<object> { "B" };
            List<object> seen = null;
            // The handler reads the property at the moment the notice arrives, so getting the same
            // list proves the new list is stored before the event is raised.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.TheList)) seen = vm.TheList; };

            vm.TheList = second;
            Assert.Same(second, seen);
        }

        [Fact]
        public void ParameterValueKeepsItsMinusSign()
        {
            var p = new DMSharedParameterClass { Name = "Offset", Value = "-5" };
            Assert.Equal("-5", p.Value);
            // The display text is expected to be the name, " / ", then the value.
            Assert.Equal("Offset / -5", p.DialogDisplay);
        }
    }
}
