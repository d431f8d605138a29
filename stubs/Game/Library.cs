// Stand-in of the game's API: messages, inquiries, tooltips, view models and texts (TaleWorlds.Library, TaleWorlds.Localization).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TaleWorlds.Core;

namespace TaleWorlds.Library
{
    public class InformationMessage
    {
        public InformationMessage(string information)
        {
            Information = information;
        }

        public string Information { get; }
    }

    public class InquiryData
    {
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction)
        {
            TitleText = titleText;
            Text = text;
            IsAffirmativeOptionShown = isAffirmativeOptionShown;
            IsNegativeOptionShown = isNegativeOptionShown;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string Text { get; }
        public bool IsAffirmativeOptionShown { get; }
        public bool IsNegativeOptionShown { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
        public Action AffirmativeAction { get; }
        public Action NegativeAction { get; }
    }

    /// <summary>
    /// What the player sees: the messages shown so far, the tooltip, and the one open inquiry, which
    /// stays open until the player answers it.
    /// </summary>
    public static class InformationManager
    {
        public static readonly List<string> Messages = new List<string>();

        public static string Tooltip { get; private set; }

        public static InquiryData ActiveInquiry { get; private set; }

        public static void DisplayMessage(InformationMessage message)
        {
            // The message is only kept in this list; the game's InformationManager shows it to the
            // player on screen.
            lock (Messages)
                Messages.Add(message.Information);
        }

        public static void ShowTooltip(string text) => Tooltip = text;

        public static void HideTooltip() => Tooltip = null;

        public static void ShowInquiry(InquiryData data) => ActiveInquiry = data;

        public static bool IsAnyInquiryActive() => ActiveInquiry != null || MBInformationManager.ActiveMultiSelection != null;

        /// <summary>The player's click on the open inquiry's affirmative or negative button.</summary>
        public static void AnswerInquiry(bool affirmative)
        {
            InquiryData inquiry = ActiveInquiry ?? throw new InvalidOperationException("no inquiry is open");
            if (!(affirmative ? inquiry.IsAffirmativeOptionShown : inquiry.IsNegativeOptionShown))
                throw new InvalidOperationException("the inquiry has no such button");
            ActiveInquiry = null;
            (affirmative ? inquiry.AffirmativeAction : inquiry.NegativeAction)?.Invoke();
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DataSourceProperty : Attribute
    {
    }

    public class PropertyChangedWithBoolValueEventArgs : EventArgs
    {
        public PropertyChangedWithBoolValueEventArgs(string propertyName, bool value)
        {
            PropertyName = propertyName;
            Value = value;
        }

        public string PropertyName { get; }
        public bool Value { get; }
    }

    /// <summary>
    /// A view model: its [DataSourceProperty] properties, and the properties added to it (mixins), are
    /// what a movie can bind; its public methods are what a command can call.
    /// </summary>
    public abstract class ViewModel
    {
        private readonly Dictionary<string, Func<object>> _addedProperties = new Dictionary<string, Func<object>>();

        public event EventHandler<PropertyChangedWithBoolValueEventArgs> PropertyChangedWithBoolValue;

        /// <summary>
        /// Only bool values raise an event in this stub; the game's ViewModel also implements
        /// INotifyPropertyChanged and raises PropertyChanged for changes of any type.
        /// </summary>
        public void OnPropertyChangedWithValue<T>(T value, [CallerMemberName] string propertyName = null)
        {
            if (value is bool flag)
                PropertyChangedWithBoolValue?.Invoke(this, new PropertyChangedWithBoolValueEventArgs(propertyName, flag));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void RefreshValues()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnFinalize()
        {
        }

        public void AddProperty(string name, Func<object> getter) => _addedProperties[name] = getter;

        public bool TryGetPropertyValue(string name, out object value)
        {
            PropertyInfo property = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == name && p.IsDefined(typeof(DataSourceProperty), true));
            if (property != null)
            {
                value = property.GetValue(this);
                return true;
            }
            if (_addedProperties.TryGetValue(name, out Func<object> getter))
            {
                value = getter();
                return true;
            }
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Unlike the game's MBBindingList, which raises list-changed notifications for bound views,
    /// this one is a plain List&lt;T&gt; and tells no one when items are added or removed.
    /// </summary>
    public class MBBindingList<T> : List<T>
    {
    }
}

namespace TaleWorlds.Localization
{
    /// <summary>A text with {VARIABLES}, filled from its own variables and then from MBTextManager's.</summary>
    public class TextObject
    {
        private static readonly Regex Variable = new Regex(@"\{([A-Za-z_][A-Za-z0-9_]*)\}");
        /// <summary>
        /// A leading {=id} is only stripped here and the text after it is used as written; the
        /// game's TextObject uses that id to look up the translation for the current language.
        /// </summary>
        private static readonly Regex TextId = new Regex(@"^\{=[^}]*\}");
        private readonly string _value;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        public TextObject(string value = "")
        {
            _value = value ?? "";
        }

        public TextObject SetTextVariable(string tag, object variable)
        {
            _variables[tag] = variable;
            return this;
        }

        public override string ToString() => Resolve(_value, _variables);

        internal static string Resolve(string text, Dictionary<string, object> variables)
        {
            return Variable.Replace(TextId.Replace(text, ""), match =>
            {
                string name = match.Groups[1].Value;
                object value = variables != null && variables.TryGetValue(name, out object own) ? own
                    : MBTextManager.TryGet(name, out object global) ? global : null;
                return value == null ? match.Value : TextId.Replace(value.ToString(), "");
            });
        }
    }

    public static class MBTextManager
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>();

        public static void SetTextVariable(string variableName, object content) => Variables[variableName] = content;

        internal static bool TryGet(string name, out object value) => Variables.TryGetValue(name, out value);
    }
}
