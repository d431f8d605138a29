// Stand-in of the game's API: the selector and hint view models (TaleWorlds.Core.ViewModelCollection).
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.Core.ViewModelCollection.Selector
{
    public class SelectorItemVM : ViewModel
    {
        public SelectorItemVM(string s)
        {
            StringItem = s;
        }

        [DataSourceProperty]
        public string StringItem { get; }
    }

    /// <summary>A dropdown: its items and the selected one; every change of selection calls the callback.</summary>
    public class SelectorVM<T> : ViewModel where T : SelectorItemVM
    {
        private Action<SelectorVM<T>> _onChange;
        private int _selectedIndex = -1;

        public SelectorVM(List<string> list, int selectedIndex, Action<SelectorVM<T>> onChange)
        {
            Refresh(list, selectedIndex, onChange);
        }

        [DataSourceProperty]
        public MBBindingList<T> ItemList { get; } = new MBBindingList<T>();

        [DataSourceProperty]
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (value == _selectedIndex)
                    return;
                _selectedIndex = value;
                OnPropertyChangedWithValue(value, nameof(SelectedIndex));
                _onChange?.Invoke(this);
            }
        }

        public T SelectedItem => _selectedIndex >= 0 && _selectedIndex < ItemList.Count ? ItemList[_selectedIndex] : null;

        public void Refresh(List<string> list, int selectedIndex, Action<SelectorVM<T>> onChange)
        {
            ItemList.Clear();
            ItemList.AddRange(list.Select(s => (T)Activator.CreateInstance(typeof(T), s)));
            _onChange = onChange;
            _selectedIndex = -1;
            SelectedIndex = selectedIndex;
        }

        /// <summary>The items as the dropdown shows them, the selected one in brackets.</summary>
        public override string ToString() =>
            string.Join(" | ", ItemList.Select((item, i) => i == _selectedIndex ? "[" + item.StringItem + "]" : item.StringItem));
    }
}

namespace TaleWorlds.Core.ViewModelCollection.Information
{
    public class HintViewModel : ViewModel
    {
        public HintViewModel(TextObject hintText, string uniqueName = null)
        {
            HintText = hintText;
        }

        [DataSourceProperty]
        public TextObject HintText { get; }

        public void ExecuteBeginHint() => InformationManager.ShowTooltip(HintText.ToString());

        public void ExecuteEndHint() => InformationManager.HideTooltip();
    }
}
