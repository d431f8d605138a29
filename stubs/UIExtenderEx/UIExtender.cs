// Replacement of UIExtenderEx: view model mixins and prefab extensions, registered from a mod's assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;
using HarmonyLib;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;

namespace Bannerlord.UIExtenderEx.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewModelMixinAttribute : Attribute
    {
        public ViewModelMixinAttribute(string refreshMethodName = null)
        {
            RefreshMethodName = refreshMethodName;
        }

        public string RefreshMethodName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrefabExtensionAttribute : Attribute
    {
        public PrefabExtensionAttribute(string movie, string xPath)
        {
            Movie = movie;
            XPath = xPath;
        }

        public string Movie { get; }
        public string XPath { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PrefabExtensionXmlDocumentAttribute : Attribute
    {
    }
}

namespace Bannerlord.UIExtenderEx.ViewModels
{
    public abstract class BaseViewModelMixin<TViewModel> where TViewModel : ViewModel
    {
        protected BaseViewModelMixin(TViewModel vm)
        {
            ViewModel = vm;
        }

        protected TViewModel ViewModel { get; }

        public virtual void OnRefresh()
        {
        }

        public virtual void OnFinalize()
        {
        }
    }
}

namespace Bannerlord.UIExtenderEx.Prefabs2
{
    /// <summary>
    /// This stub has only Append; UIExtenderEx's InsertType also has Prepend, Child, Replace,
    /// ReplaceKeepChildren and Remove.
    /// </summary>
    public enum InsertType
    {
        Append,
    }

    public abstract class PrefabExtensionInsertPatch
    {
        public abstract InsertType Type { get; }
    }
}

namespace Bannerlord.UIExtenderEx
{
    /// <summary>
    /// Extends the game's UI for one module: each mixin is created with its view model and refreshed and
    /// finalized with it, its [DataSourceProperty] properties joining the view model's; each prefab extension
    /// is inserted when its movie loads.
    /// </summary>
    public class UIExtender
    {
        private static readonly Dictionary<Type, List<Type>> MixinsByViewModel = new Dictionary<Type, List<Type>>();
        private static readonly HashSet<MethodBase> Patched = new HashSet<MethodBase>();
        private static readonly ConditionalWeakTable<ViewModel, List<object>> Mixins = new ConditionalWeakTable<ViewModel, List<object>>();
        private readonly string _moduleName;
        private readonly List<Type> _types = new List<Type>();

        private UIExtender(string moduleName)
        {
            _moduleName = moduleName;
        }

        public static UIExtender Create(string moduleName) => new UIExtender(moduleName);

        public void Register(Assembly assembly)
        {
            _types.AddRange(assembly.GetTypes().Where(t => t.IsDefined(typeof(ViewModelMixinAttribute)) || t.IsDefined(typeof(PrefabExtensionAttribute))));
        }

        public void Enable()
        {
            var harmony = new Harmony("bannerlord.uiextender." + _moduleName);
            foreach (Type type in _types)
            {
                PrefabExtensionAttribute prefab = type.GetCustomAttribute<PrefabExtensionAttribute>();
                if (prefab != null)
                {
                    GauntletPrefabs.AddExtension(prefab.Movie, document => Insert(type, prefab.XPath, document));
                    continue;
                }
                Type viewModelType = MixinViewModelType(type) ?? throw new InvalidOperationException(type + " is not a view model mixin");
                if (!MixinsByViewModel.TryGetValue(viewModelType, out List<Type> mixins))
                {
                    MixinsByViewModel[viewModelType] = mixins = new List<Type>();
                    foreach (ConstructorInfo constructor in viewModelType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        PatchOnce(harmony, constructor, nameof(ConstructorPostfix));
                    PatchOnce(harmony, Declared(viewModelType, nameof(ViewModel.OnFinalize)), nameof(FinalizePostfix));
                }
                mixins.Add(type);
                string refresh = type.GetCustomAttribute<ViewModelMixinAttribute>().RefreshMethodName;
                if (refresh != null)
                    PatchOnce(harmony, Declared(viewModelType, refresh), nameof(RefreshPostfix));
            }
        }

        /// <summary>The method as its declaring type has it, which is what can be patched.</summary>
        private static MethodInfo Declared(Type type, string name) => AccessTools.Method(AccessTools.Method(type, name).DeclaringType, name);

        private static void PatchOnce(Harmony harmony, MethodBase original, string postfix)
        {
            if (Patched.Add(original))
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(UIExtender), postfix));
        }

        private static Type MixinViewModelType(Type mixin)
        {
            for (Type current = mixin.BaseType; current != null; current = current.BaseType)
                if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(ViewModels.BaseViewModelMixin<>))
                    return current.GetGenericArguments()[0];
            return null;
        }

        private static void ConstructorPostfix(ViewModel __instance)
        {
            if (!MixinsByViewModel.TryGetValue(__instance.GetType(), out List<Type> types) || Mixins.TryGetValue(__instance, out _))
                return;
            var mixins = types.Select(type => Activator.CreateInstance(type, __instance)).ToList();
            Mixins.Add(__instance, mixins);
            foreach (object mixin in mixins)
            {
                foreach (PropertyInfo property in mixin.GetType().GetProperties().Where(p => p.IsDefined(typeof(DataSourceProperty))))
                    __instance.AddProperty(property.Name, () => property.GetValue(mixin));
            }
        }

        private static void RefreshPostfix(ViewModel __instance) => Call(__instance, "OnRefresh");

        private static void FinalizePostfix(ViewModel __instance) => Call(__instance, "OnFinalize");

        private static void Call(ViewModel viewModel, string method)
        {
            if (Mixins.TryGetValue(viewModel, out List<object> mixins))
                foreach (object mixin in mixins)
                    mixin.GetType().GetMethod(method).Invoke(mixin, null);
        }

        private static void Insert(Type patchType, string xPath, XmlDocument document)
        {
            var patch = (PrefabExtensionInsertPatch)Activator.CreateInstance(patchType);
            MethodInfo source = patchType.GetMethods().First(m => m.IsDefined(typeof(PrefabExtensionXmlDocumentAttribute)));
            var fragment = (XmlDocument)source.Invoke(patch, null);
            if (!(document.SelectSingleNode(xPath) is XmlElement target) || patch.Type != InsertType.Append)
                return;
            // Here Append puts the fragment as the last child of the target's Children element,
            // creating that element if needed. In UIExtenderEx, Append inserts the fragment after
            // the target as its next sibling, and Child is the type that inserts inside the
            // target.
            XmlElement children = target["Children"] ?? (XmlElement)target.AppendChild(document.CreateElement("Children"));
            children.AppendChild(document.ImportNode(fragment.DocumentElement, true));
        }
    }
}
