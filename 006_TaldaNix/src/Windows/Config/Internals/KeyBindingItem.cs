/*
 * Wraps one KeyBinding for editing in a bound view. It exposes the binding's key, its action and
 * the option item that action targets, and raises PropertyChanged for every derived property a
 * change affects. The constructor picks the option list from the action and looks up the item
 * whose Id equals the binding's Id. The Action and OptionItem setters keep source.Id and the
 * selected item in step. The selected item is subscribed through SetOptionItem so that a rename
 * refreshes ActionText.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Input;

using TaldaNix.EnumItems;
using TaldaNix.Windows.Controls;
using TaldaNix.Windows.Config.Clusters;

namespace TaldaNix.Windows.Config.Internals
{
    using static KeyAction;


    internal sealed class KeyBindingItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor casts every element of opItems to OperationItem and of csItems to
        /// ClusterSetItem, so other element types throw InvalidCastException there.
        /// </summary>
        readonly IEnumerable opItems, csItems;
        /// <summary>
        /// The key event lives only in this wrapper; unlike Key, Action and Id, it is not written
        /// into source.
        /// </summary>
        KeyEvent keyEvent;
        KeyBinding source;
        /// <summary>
        /// Changed only through SetOptionItem, so the handler stays attached to the current item
        /// alone.
        /// </summary>
        INotifyPropertyChanged optionItem;


        public event PropertyChangedEventHandler PropertyChanged;

        public string KeyEventText 
            => EnumItem.GetText(keyEvent, 0);

        public string KeyText => KeyBox.GetKeyText(source.Key);

        public KeyEvent KeyEvent
        {
            get => keyEvent;
            set
            {
                if (keyEvent != value)
                {
                    keyEvent = value;
                    if (PropertyChanged != null)
                    {
                        // KeyEventText is computed from keyEvent, so a change to one needs
                        // notifications for both.
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("KeyEvent"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("KeyEventText"));
                    }
                }
            }
        }

        public Key Key
        {
            get => source.Key;
            set
            {
                // IsValid is notified as well because it requires a key other than None.
                if (source.Key != value)
                {
                    source.Key = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("Key"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("KeyText"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("IsValid"));
                    }
                }
            }
        }

        public KeyAction Action
        {
            get => source.Action;
            set
            {
                if (source.Action != value)
                {
                    source.Action = value;
                    // Captures the old list so that switching within a category keeps the
                    // selection. From ClustersFwd to ClustersClear both use csItems, so Id and the
                    // item survive. From ClustersFwd to Operation the list changes, so Id becomes
                    // 0 and the item is dropped.
                    var oldItems = OptionItems;
                    switch (source.Action)
                    {
                        case Operation:
                            OptionItems = opItems;
                            break;
                        case ClustersBkwd:
                        case ClustersFwd:
                        case ClustersClear:
                            OptionItems = csItems;
                            break;
                        default:
                            OptionItems = null;
                            break;
                    }
                    if (!ReferenceEquals(OptionItems, oldItems))
                    {
                        source.Id = 0;
                        SetOptionItem(null);
                    }
                    // OptionItem and ActionText are notified even when the selection survived,
                    // since ActionText also depends on the action.
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("Action"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("OptionItem"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("ActionText"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("OptionItems"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("OptionExists"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("IsValid"));
                    }
                }
            }
        }

        public object OptionItem
        {
            get => optionItem;
            set
            {
                // Reselecting the same instance is a no-op and raises nothing.
                if (!ReferenceEquals(optionItem, value))
                {
                    // The runtime type of value decides which branch runs, not the current Action,
                    // and that item's Id is copied into the binding.
                    if (value is OperationItem opItem)
                    {
                        source.Id = opItem.Id;
                        SetOptionItem(opItem);
                    }
                    else if (value is ClusterSetItem csItem)
                    {
                        source.Id = csItem.Id;
                        SetOptionItem(csItem);
                    }
                    else
                    {
                        // Any other value, including null, clears the selection and resets Id to
                        // 0.
                        source.Id = 0;
                        SetOptionItem(null);
                    }
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("OptionItem"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("ActionText"));
                        PropertyChanged(this,
                            new PropertyChangedEventArgs("IsValid"));
                    }
                }
            }
        }

        void OptionItemPropertyChanged(
            object sender, PropertyChangedEventArgs e)
        {
            // ActionText is the only property built from the item, so only a Name change matters.
            if (e.PropertyName == "Name" && PropertyChanged != null)
                PropertyChanged(this,
                    new PropertyChangedEventArgs("ActionText"));
        }

        void SetOptionItem(INotifyPropertyChanged item)
        {
            // Detaching from the old item first means a replaced item no longer calls back into
            // this wrapper.
            if (optionItem != null)
                optionItem.PropertyChanged -= OptionItemPropertyChanged;
            if (item != null)
                item.PropertyChanged += OptionItemPropertyChanged;
            optionItem = item;
        }

        string GetOpItemName()
        {
            // When no item is selected, for example because the constructor found no matching Id,
            // a fixed placeholder is shown instead.
            if (optionItem is OperationItem opItem)
                return opItem.Name;
            else
                return "{удаленная операция}";
        }

        string GetCsItemName()
        {
            if (optionItem is ClusterSetItem csItem)
                return csItem.Name;
            else
                return "{удаленный набор}";
        }

        public string ActionText
        {
            get
            {
                switch (source.Action)
                {
                    case Operation:
                        // The two literals concatenate, so an operation named X yields the sign,
                        // two spaces, then X.
                        return "○ " + " " + GetOpItemName();
                    case ClustersBkwd:
                        return "≡  Прокрутить назад «" + GetCsItemName() + "»";
                    case ClustersFwd:
                        return "≡  Прокрутить вперед «" + GetCsItemName() + "»";
                    case ClustersClear:
                        return "≡  Очистить набор «" + GetCsItemName() + "»";
                    default:
                        // Actions without an option item take their text from EnumItem.
                        return EnumItem.GetText(source.Action, 0);
                }
            }
        }

        public IEnumerable OptionItems { get; private set; }

        public bool OptionExists 
            => OptionItems != null;

        /// <summary>
        /// With action Operation and a key set but no matching item, this is false; for an action
        /// with no option list only the key matters.
        /// </summary>
        public bool IsValid
            => source.Key != System.Windows.Input.Key.None
                && ((OptionItems == null) || (optionItem != null));

        public KeyBinding Source => source;


        public KeyBindingItem(IEnumerable opItems, IEnumerable csItems, 
            KeyEvent keyEvent, KeyBinding source)
        {
            this.opItems = opItems;
            this.csItems = csItems;
            this.keyEvent = keyEvent;
            this.source = source;
            // Any other action leaves OptionItems null, so OptionExists is false.
            switch (source.Action)
            {
                case Operation:
                    OptionItems = opItems;
                    // If no Id matches, optionItem stays null and source.Id is left unchanged, so
                    // IsValid is false until an item is chosen.
                    foreach (OperationItem opItem in opItems)
                    {
                        if (opItem.Id == source.Id)
                        {
                            SetOptionItem(opItem);
                            break;
                        }
                    }
                    break;
                case ClustersBkwd:
                case ClustersFwd:
                case ClustersClear:
                    OptionItems = csItems;
                    foreach (ClusterSetItem csItem in csItems)
                    {
                        if (csItem.Id == source.Id)
                        {
                            SetOptionItem(csItem);
                            break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// This is a shallow copy: reference-typed fields, including both option lists and the
        /// selected item, are shared with the original.
        /// </summary>
        public KeyBindingItem Clone()
            => (KeyBindingItem)MemberwiseClone();
    }
}
