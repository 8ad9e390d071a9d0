// Compile-only stand-in for the Windows App SDK XAML compiler (XamlCompiler.exe), used on non-Windows builds.
// The real compiler reads assembly metadata through Windows COM and fails on Linux. This stand-in speaks the same
// protocol (`XamlCompiler input.json output.json`) and exists ONLY so that the C# of the WinUI projects compiles here:
// in pass 1 it writes, for each XAML page/application with an x:Class, a partial class with InitializeComponent(),
// the x:Name fields and (when x:Bind is used) a Bindings member whose implementation is never created. It writes no
// XBF, no XamlTypeInfo and no binding code, and pass 2 writes nothing, so the result does not run.
// Windows builds use the real compiler.

using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: XamlCompiler <input.json> <output.json>");
    return 1;
}

JsonElement input = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
var generated = new List<string>();

if (input.GetProperty("IsPass1").GetBoolean())
{
    string projectDir = Path.GetDirectoryName(input.GetProperty("ProjectPath").GetString())!;
    string outputDir = Path.Combine(projectDir, input.GetProperty("OutputPath").GetString()!);
    bool isLibrary = Text(input, "OutputType") == "Library";
    string resourceMapName = Text(input, "XamlResourceMapName") ?? Text(input, "PriIndexName") ?? Text(input, "ProjectName")!;
    var winUiTypes = new Lazy<Dictionary<string, string>>(() => XamlCodeWriter.LoadDefaultNamespaceTypes(
        Items(input, "ReferenceAssemblies").Select(r => r.GetProperty("FullPath").GetString()!)));

    foreach (var (item, isApplication) in Items(input, "XamlApplications").Select(i => (i, true))
                 .Concat(Items(input, "XamlPages").Select(i => (i, false))))
    {
        string xamlPath = item.GetProperty("FullPath").GetString()!;
        // Project-relative path, as the real compiler forms it (Link for items outside the project folder).
        string relativePath = (Text(item, "MSBuild_Link") ?? item.GetProperty("ItemSpec").GetString()!).Replace('\\', '/');
        try
        {
            var writer = new XamlCodeWriter(XDocument.Load(xamlPath, LoadOptions.SetLineInfo), winUiTypes);
            if (writer.ClassName is null)
                continue; // e.g. a ResourceDictionary without x:Class: nothing to generate.

            string uri = "ms-appx:///" + (isLibrary ? resourceMapName + "/" : "") + relativePath;
            string code = writer.Write(uri, isApplication, isLibrary);
            string file = Path.GetFullPath(Path.Combine(outputDir,
                Path.ChangeExtension(relativePath.Replace("../", ""), ".g.i.cs")));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            if (!File.Exists(file) || File.ReadAllText(file) != code)
                File.WriteAllText(file, code); // unchanged files keep their time stamp: no needless recompiles
            generated.Add(file);
        }
        catch (Exception ex) when (ex is XmlException or XamlException)
        {
            // Canonical error format: MSBuild's Exec task reports it as a build error.
            var (line, column) = ex is XmlException xe ? (xe.LineNumber, xe.LinePosition) : ((XamlException)ex).Position;
            Console.WriteLine($"{xamlPath}({line},{column}): error XCSTUB: {ex.Message}");
        }
    }
}

File.WriteAllText(args[1], JsonSerializer.Serialize(new
{
    GeneratedCodeFiles = generated,
    GeneratedXamlFiles = Array.Empty<string>(),
    GeneratedXbfFiles = Array.Empty<string>(),
    GeneratedXamlPagesFiles = Array.Empty<string>(),
    MSBuildLogEntries = Array.Empty<object>(),
}));
return 0;

static string? Text(JsonElement e, string name) =>
    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];

/// <summary>Writes the pass-1 partial class of one XAML file.</summary>
sealed class XamlCodeWriter
{
    const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
    const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    // CLR namespaces behind the default XAML namespace, in lookup order.
    static readonly string[] DefaultClrNamespaces =
    [
        "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives", "Microsoft.UI.Xaml.Shapes",
        "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Media.Animation", "Microsoft.UI.Xaml.Media.Imaging",
        "Microsoft.UI.Xaml.Media.Media3D", "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Navigation",
        "Microsoft.UI.Xaml.Input", "Microsoft.UI.Xaml.Data", "Microsoft.UI.Xaml.Automation", "Microsoft.UI.Xaml",
    ];

    readonly XElement _root;
    readonly Lazy<Dictionary<string, string>> _winUiTypes;

    public XamlCodeWriter(XDocument document, Lazy<Dictionary<string, string>> winUiTypes)
    {
        _root = document.Root!;
        _winUiTypes = winUiTypes;
        ClassName = (string?)_root.Attribute(XName.Get("Class", XamlNs));
    }

    public string? ClassName { get; }

    /// <summary>Maps each public type name of the default XAML namespace to its full name.</summary>
    public static Dictionary<string, string> LoadDefaultNamespaceTypes(IEnumerable<string> assemblies)
    {
        var namesByNamespace = DefaultClrNamespaces.ToDictionary(ns => ns, _ => new List<string>());
        foreach (string path in assemblies.Where(File.Exists))
        {
            using var pe = new PEReader(File.OpenRead(path));
            if (!pe.HasMetadata)
                continue;
            MetadataReader md = pe.GetMetadataReader();
            foreach (TypeDefinition type in md.TypeDefinitions.Select(md.GetTypeDefinition))
            {
                if ((type.Attributes & TypeAttributes.VisibilityMask) == TypeAttributes.Public
                    && namesByNamespace.TryGetValue(md.GetString(type.Namespace), out var names))
                    names.Add(md.GetString(type.Name));
            }
        }

        var byName = new Dictionary<string, string>();
        foreach (string ns in DefaultClrNamespaces)
            foreach (string name in namesByNamespace[ns])
                byName.TryAdd(name, ns + "." + name);
        return byName;
    }

    public string Write(string uri, bool isApplication, bool isLibrary)
    {
        int dot = ClassName!.LastIndexOf('.');
        string? ns = dot < 0 ? null : ClassName[..dot];
        string name = ClassName[(dot + 1)..];
        string indent = ns is null ? "" : "    ";
        string location = isApplication ? "" // the real compiler passes no location for the Application
            : ", global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation." + (isLibrary ? "Nested" : "Application");

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated>")
          .AppendLine("//     Written by the compile-only XAML compiler stand-in (stubs/XamlCompiler), so that the C#")
          .AppendLine("//     compiles off Windows. It is not the real XAML compiler output; Windows builds use the real one.")
          .AppendLine("// </auto-generated>")
          .AppendLine("#pragma warning disable 0169, 0649, 0612, 0618");
        if (ns is not null)
            sb.AppendLine($"namespace {ns}").AppendLine("{");
        sb.AppendLine($"{indent}partial class {name}").AppendLine($"{indent}{{");
        string body = "private bool _contentLoaded;\n";
        foreach (var (modifier, type, field) in NamedElements(_root, isRoot: true))
            body += $"{modifier} global::{type} {field};\n";
        body += $$"""

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public void InitializeComponent()
            {
                if (_contentLoaded)
                    return;
                _contentLoaded = true;
                global::System.Uri resourceLocator = new global::System.Uri("{{uri}}");
                global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator{{location}});
            }

            """;
        if (UsesXBind())
            body += $$"""

                private interface I{{name}}_Bindings
                {
                    void Initialize();
                    void Update();
                    void StopTracking();
                    void DisconnectUnloadedObject(int connectionId);
                }

                private I{{name}}_Bindings Bindings;

                """;
        foreach (string line in body.TrimEnd().Split('\n'))
            sb.AppendLine(line.Length == 0 ? "" : indent + "    " + line);
        sb.AppendLine($"{indent}}}");
        if (ns is not null)
            sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>x:Name'd object elements of the page's name scope (not the root, not inside templates).</summary>
    IEnumerable<(string Modifier, string Type, string Field)> NamedElements(XElement element, bool isRoot)
    {
        bool isPropertyElement = element.Name.LocalName.Contains('.');
        if (!isRoot && !isPropertyElement && (string?)element.Attribute(XName.Get("Name", XamlNs)) is { } field)
        {
            string modifier = ((string?)element.Attribute(XName.Get("FieldModifier", XamlNs)))?.ToLowerInvariant() switch
            {
                null or "notpublic" => "internal",
                string m => m,
            };
            yield return (modifier, ResolveType(element), field);
        }

        if (!isPropertyElement && element.Name.LocalName.EndsWith("Template", StringComparison.Ordinal))
            yield break; // templates have their own name scope: the real compiler makes no fields for them

        foreach (XElement child in element.Elements())
            foreach (var named in NamedElements(child, isRoot: false))
                yield return named;
    }

    string ResolveType(XElement element)
    {
        string xmlns = element.Name.NamespaceName, name = element.Name.LocalName;
        if (xmlns == PresentationNs)
            return _winUiTypes.Value.TryGetValue(name, out string? fullName)
                ? fullName
                : throw new XamlException($"Unknown type '{name}' in the default XAML namespace.", element);
        if (xmlns.StartsWith("using:", StringComparison.Ordinal))
            return xmlns["using:".Length..] + "." + name; // may live in the project being compiled: not looked up
        if (xmlns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            return xmlns["clr-namespace:".Length..].Split(';')[0] + "." + name;
        throw new XamlException($"Unsupported XAML namespace '{xmlns}' for x:Name '{name}'.", element);
    }

    bool UsesXBind()
    {
        string prefix = _root.GetPrefixOfNamespace(XamlNs) ?? "x";
        var xBind = new Regex(@"\{\s*" + Regex.Escape(prefix) + @":Bind\b");
        return _root.DescendantsAndSelf().Attributes().Any(a => xBind.IsMatch(a.Value));
    }
}

/// <summary>A XAML error reported with its line.</summary>
sealed class XamlException(string message, IXmlLineInfo where) : Exception(message)
{
    public (int Line, int Column) Position { get; } = (where.LineNumber, where.LinePosition);
}
