// Stands in for the Android resource system: the app's own Resources/ (values, layout, menu, xml),
// Assets/ and manifest, with ids taken from the app's Resource class (Resource.designer.cs) and
// mapped back to their names by reflection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.Res;

namespace Android.Host
{
    public sealed class AppResources
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        readonly Dictionary<int, (string Kind, string Name)> _names = new Dictionary<int, (string, string)>();
        readonly Dictionary<(string, string), int> _ids = new Dictionary<(string, string), int>();
        readonly Dictionary<(string, string), XElement> _values = new Dictionary<(string, string), XElement>();

        public string Root { get; }
        public string PackageName { get; }
        public string VersionName { get; }
        public int VersionCode { get; }
        public IReadOnlyList<string> Permissions { get; }

        public AppResources(Assembly app, string root)
        {
            Root = root;
            var resource = app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
            AddIds(resource, "");
            AddIds(typeof(Android.Resource), "android:");
            // Only the unqualified values/ folder is read, so folders such as values-fr or
            // values-v21 are ignored, whereas Android picks among them by the device's
            // configuration.
            var values = Path.Combine(root, "Resources", "values");
            if (Directory.Exists(values))
            {
                foreach (var file in Directory.GetFiles(values, "*.xml"))
                {
                    foreach (var e in XDocument.Load(file).Root.Elements())
                    {
                        var kind = e.Name.LocalName == "item" ? (string)e.Attribute("type") : e.Name.LocalName;
                        _values[(kind, (string)e.Attribute("name"))] = e;
                    }
                }
            }
            var manifest = XDocument.Load(Path.Combine(root, "Properties", "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            VersionName = (string)manifest.Attribute(AndroidNs + "versionName");
            VersionCode = int.Parse((string)manifest.Attribute(AndroidNs + "versionCode") ?? "1");
            Permissions = manifest.Elements("uses-permission").Select(p => (string)p.Attribute(AndroidNs + "name")).ToList();
        }

        void AddIds(Type resource, string prefix)
        {
            foreach (var kind in resource.GetNestedTypes())
            {
                foreach (var f in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    var id = (int)f.GetValue(null);
                    var k = kind.Name.ToLowerInvariant();
                    _names[id] = (k, prefix + f.Name);
                    _ids[(k, prefix + f.Name)] = id;
                }
            }
        }

        /// <summary>The name of an id ("description", "android:text1"), or null.</summary>
        public string NameOf(int id) => _names.TryGetValue(id, out var n) ? n.Name : null;

        public int IdOf(string kind, string name) => _ids.TryGetValue((kind, name), out var id) ? id : 0;

        (string Kind, string Name) Lookup(int id) =>
            _names.TryGetValue(id, out var n) ? n : throw new Resources.NotFoundException($"Resource ID #0x{id:x}");

        XElement Value(string kind, string name) =>
            _values.TryGetValue((kind, name), out var e) ? e : throw new Resources.NotFoundException($"{kind}/{name}");

        public string GetString(int id) => GetString(Lookup(id).Name);

        public string GetString(string name) => Unescape(Value("string", name).Value);

        public string[] GetStringArray(int id) =>
            Value("string-array", Lookup(id).Name).Elements("item").Select(i => Text(i.Value)).ToArray();

        public int GetInteger(int id) => int.Parse(Value("integer", Lookup(id).Name).Value.Trim());

        /// <summary>A literal, or the value that "@string/x", "@integer/x" or "@array/x" refers to.</summary>
        public string Text(string value)
        {
            if (value == null || !value.StartsWith("@") || value.StartsWith("@+"))
            {
                return value == null ? null : Unescape(value);
            }
            var parts = value.Substring(1).Split('/');
            return parts[0] == "string" ? GetString(parts[1]) : Value(parts[0], parts[1]).Value.Trim();
        }

        public string[] Array(string reference) =>
            Value("string-array", reference.Substring(reference.IndexOf('/') + 1)).Elements("item").Select(i => Text(i.Value)).ToArray();

        /// <summary>The id that "@+id/x" or "@id/x" names (0 if the Resource class lacks it).</summary>
        public int ViewId(string value) => value == null ? 0 : IdOf("id", value.Substring(value.IndexOf('/') + 1));

        /// <summary>
        /// Only the ends are trimmed and one pair of outer quotes stripped; Android also collapses
        /// inner runs of whitespace in unquoted strings, which this keeps as written.
        /// </summary>
        static string Unescape(string s) =>
            s.Trim().Trim('"').Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\t", "\t");

        /// <summary>The XML file of a layout, menu or xml resource; a menu may sit in layout/ too.</summary>
        public XElement Xml(int id)
        {
            var (kind, name) = Lookup(id);
            foreach (var folder in new[] { kind, "layout", "menu", "xml" }.Distinct())
            {
                var file = Path.Combine(Root, "Resources", folder, name + ".xml");
                if (File.Exists(file))
                {
                    return XDocument.Load(file).Root;
                }
            }
            throw new Resources.NotFoundException($"{kind}/{name}.xml");
        }

        /// <summary>The name of a drawable or mipmap whose file is present.</summary>
        public string DrawableName(int id)
        {
            var (kind, name) = Lookup(id);
            var found = Directory.GetDirectories(Path.Combine(Root, "Resources"), kind + "*")
                .Any(d => Directory.GetFiles(d, name + ".*").Length > 0);
            return found ? name : throw new Resources.NotFoundException($"{kind}/{name}");
        }

        /// <summary>
        /// A missing asset raises System.IO.FileNotFoundException (or DirectoryNotFoundException
        /// when Assets/ is absent), while Xamarin.Android's AssetManager.Open throws
        /// Java.IO.FileNotFoundException.
        /// </summary>
        public Stream OpenAsset(string name) => File.OpenRead(Path.Combine(Root, "Assets", name));
    }
}
