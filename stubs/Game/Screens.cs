// Stand-in of the game's API: screens, layers and Gauntlet movies read from prefab XML and bound to view models (TaleWorlds.ScreenSystem, TaleWorlds.Engine.GauntletUI).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ModuleManager;

namespace TaleWorlds.ScreenSystem
{
    public class ScreenLayer
    {
        public ScreenLayer(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class ScreenBase
    {
        private readonly List<ScreenLayer> _layers = new List<ScreenLayer>();

        public IReadOnlyList<ScreenLayer> Layers => _layers;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddLayer(ScreenLayer layer)
        {
            _layers.Add(layer);
        }

        /// <summary>Closing the screen releases every movie still loaded in its layers.</summary>
        protected internal virtual void OnFinalize()
        {
            foreach (GauntletLayer layer in _layers.OfType<GauntletLayer>())
                foreach (GauntletMovieIdentifier movie in layer.Movies.ToList())
                    layer.ReleaseMovie(movie);
        }
    }

    public static class ScreenManager
    {
        private static readonly List<ScreenBase> Screens = new List<ScreenBase>();

        public static ScreenBase TopScreen => Screens.LastOrDefault();

        /// <summary>
        /// Only adds the screen to the list; the game's ScreenManager also initializes and
        /// activates the pushed screen.
        /// </summary>
        public static void PushScreen(ScreenBase screen) => Screens.Add(screen);

        /// <summary>
        /// Removes the given screen wherever it sits in the list; the game's PopScreen takes no
        /// argument and pops the top screen.
        /// </summary>
        public static void PopScreen(ScreenBase screen)
        {
            if (Screens.Remove(screen))
                screen.OnFinalize();
        }
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    public class GauntletLayer : TaleWorlds.ScreenSystem.ScreenLayer
    {
        private readonly List<GauntletMovieIdentifier> _movies = new List<GauntletMovieIdentifier>();

        public GauntletLayer(string name) : base(name)
        {
        }

        public IReadOnlyList<GauntletMovieIdentifier> Movies => _movies;

        /// <summary>Reads the movie's prefab, applies its extensions and binds it; a missing file or binding throws.</summary>
        public GauntletMovieIdentifier LoadMovie(string movieName, ViewModel dataSource)
        {
            XmlDocument document = GauntletPrefabs.Load(movieName);
            XmlElement root = document.DocumentElement;
            while (root != null && (root.Name == "Prefab" || root.Name == "Window"))
                root = root.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (root == null)
                throw new InvalidDataException("movie " + movieName + " has no widget");
            var movie = new GauntletMovieIdentifier(movieName, dataSource, BoundWidget.Bind(root, dataSource, movieName));
            _movies.Add(movie);
            return movie;
        }

        public void ReleaseMovie(GauntletMovieIdentifier movie)
        {
            _movies.Remove(movie);
        }
    }

    public class GauntletMovieIdentifier
    {
        private readonly BoundWidget _root;

        internal GauntletMovieIdentifier(string movieName, ViewModel dataSource, BoundWidget root)
        {
            MovieName = movieName;
            DataSource = dataSource;
            _root = root;
        }

        public string MovieName { get; }

        public ViewModel DataSource { get; }

        /// <summary>The screen as the player sees it: each visible widget with its bound values.</summary>
        public string Write()
        {
            // The bound widgets are written out as indented text, one line per widget; the game
            // draws the movie instead of producing text.
            var text = new StringBuilder();
            _root.Write(text, 0);
            return text.ToString();
        }

        /// <summary>The player's click on the visible widget with this Id; a disabled one does nothing.</summary>
        public bool Click(string widgetId)
        {
            BoundWidget widget = _root.Find(widgetId) ?? throw new InvalidOperationException("no visible widget " + widgetId + " in " + MovieName);
            if (!widget.Commands.TryGetValue("Click", out (string Method, Action Invoke) click))
                throw new InvalidOperationException(widgetId + " has no click command");
            if (widget.IsDisabled)
                return false;
            click.Invoke();
            return true;
        }
    }

    /// <summary>Where movies come from: the loaded modules' GUI/Prefabs, else the game's own, with the registered extensions.</summary>
    public static class GauntletPrefabs
    {
        /// <summary>
        /// The game's CharacterDeveloper prefab cut down to a root, a top panel and a hero list;
        /// the game's own prefab has far more widgets.
        /// </summary>
        private static readonly Dictionary<string, string> GameMovies = new Dictionary<string, string>
        {
            ["CharacterDeveloper"] =
                "<Prefab><Window><Widget Id='CharacterDeveloperRoot'><Children>" +
                "<Widget Id='TopPanelParent'><Children><TextWidget Text='Character developer' /></Children></Widget>" +
                "<ListPanel Id='HeroList' DataSource='{Heroes}'><ItemTemplate><TextWidget Text='@Name' /></ItemTemplate></ListPanel>" +
                "</Children></Widget></Window></Prefab>",
        };

        private static readonly List<KeyValuePair<string, Action<XmlDocument>>> Extensions = new List<KeyValuePair<string, Action<XmlDocument>>>();

        public static void AddExtension(string movieName, Action<XmlDocument> extension)
        {
            Extensions.Add(new KeyValuePair<string, Action<XmlDocument>>(movieName, extension));
        }

        internal static XmlDocument Load(string movieName)
        {
            var document = new XmlDocument();
            string file = ModuleHelper.GetModules()
                .Select(module => Path.Combine(module.FolderPath, "GUI", "Prefabs", movieName + ".xml"))
                .FirstOrDefault(File.Exists);
            if (file != null)
                document.Load(file);
            else if (GameMovies.TryGetValue(movieName, out string xml))
                document.LoadXml(xml);
            else
                throw new FileNotFoundException("movie " + movieName + " not found in any module's GUI/Prefabs");
            foreach (KeyValuePair<string, Action<XmlDocument>> extension in Extensions.Where(e => e.Key == movieName))
                extension.Value(document);
            return document;
        }
    }

    internal sealed class BoundWidget
    {
        private readonly string _type;
        private readonly string _id;
        private readonly List<KeyValuePair<string, Func<object>>> _values = new List<KeyValuePair<string, Func<object>>>();
        private readonly List<BoundWidget> _children = new List<BoundWidget>();

        private BoundWidget(string type, string id)
        {
            _type = type;
            _id = id;
        }

        /// <summary>Each command (Click, HoverBegin...) with the data source's method it calls.</summary>
        public readonly Dictionary<string, (string Method, Action Invoke)> Commands = new Dictionary<string, (string Method, Action Invoke)>();

        private bool IsVisible => !(_values.FirstOrDefault(v => v.Key == "IsVisible").Value?.Invoke() is false);

        public bool IsDisabled => _values.FirstOrDefault(v => v.Key == "IsDisabled").Value?.Invoke() is true;

        public static BoundWidget Bind(XmlElement element, object dataSource, string movie)
        {
            var widget = new BoundWidget(element.Name, element.GetAttribute("Id"));
            object source = dataSource;
            if (element.HasAttribute("DataSource"))
                source = Read(dataSource, BindingName(element.GetAttribute("DataSource")) ?? throw Error(movie, "DataSource needs {Name}"), movie);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.Name == "DataSource" || attribute.Name == "Id")
                    continue;
                if (attribute.Name.StartsWith("Command.", StringComparison.Ordinal))
                {
                    object target = source;
                    MethodInfo method = target?.GetType().GetMethod(attribute.Value, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (target != null && method == null)
                        throw Error(movie, attribute.Value + " is not a method of " + target.GetType().Name);
                    string command = attribute.Name.Substring("Command.".Length);
                    widget.Commands[command] = (attribute.Value, () => method?.Invoke(target, null));
                    continue;
                }
                string name = BindingName(attribute.Value);
                if (name != null)
                {
                    object target = source;
                    Read(target, name, movie);
                    widget._values.Add(new KeyValuePair<string, Func<object>>(attribute.Name, () => Read(target, name, movie)));
                }
                else if (attribute.Name == "Text")
                {
                    string text = attribute.Value;
                    widget._values.Add(new KeyValuePair<string, Func<object>>(attribute.Name, () => text));
                }
            }
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                if (child.Name == "Children")
                {
                    foreach (XmlElement grandChild in child.ChildNodes.OfType<XmlElement>())
                        widget._children.Add(Bind(grandChild, source, movie));
                }
                else if (child.Name == "ItemTemplate")
                {
                    XmlElement template = child.ChildNodes.OfType<XmlElement>().FirstOrDefault();
                    if (!(source is IEnumerable items) || template == null)
                        throw Error(movie, "an item template needs a list data source and one widget");
                    foreach (object item in items)
                        widget._children.Add(Bind(template, item, movie));
                }
            }
            return widget;
        }

        private static string BindingName(string value)
        {
            if (value.StartsWith("@", StringComparison.Ordinal))
                return value.Substring(1);
            if (value.Length > 2 && value.StartsWith("{", StringComparison.Ordinal) && value.EndsWith("}", StringComparison.Ordinal))
                return value.Substring(1, value.Length - 2);
            return null;
        }

        private static object Read(object source, string name, string movie)
        {
            if (source == null)
                return null;
            if (source is ViewModel viewModel && viewModel.TryGetPropertyValue(name, out object value))
                return value;
            throw Error(movie, name + " is not a property of " + source.GetType().Name);
        }

        private static Exception Error(string movie, string text) => new InvalidOperationException("movie " + movie + ": " + text);

        public BoundWidget Find(string id)
        {
            if (!IsVisible)
                return null;
            return _id == id ? this : _children.Select(child => child.Find(id)).FirstOrDefault(found => found != null);
        }

        public void Write(StringBuilder text, int depth)
        {
            text.Append(' ', depth * 2).Append(_type);
            if (_id.Length > 0)
                text.Append(" #").Append(_id);
            if (!IsVisible)
            {
                text.AppendLine(" (hidden)");
                return;
            }
            foreach (KeyValuePair<string, Func<object>> value in _values.Where(v => v.Key != "IsVisible"))
                text.Append(' ').Append(value.Key).Append("=\"").Append(value.Value()).Append('"');
            foreach (KeyValuePair<string, (string Method, Action Invoke)> command in Commands)
                text.Append(' ').Append(command.Key).Append("->").Append(command.Value.Method);
            text.AppendLine();
            foreach (BoundWidget child in _children)
                child.Write(text, depth + 1);
        }
    }
}
