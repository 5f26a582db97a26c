// Stand-in for the XAML compiler (a Windows program) in Linux builds: an MSBuild task that writes,
// for each .xaml file, the other half of its x:Class into obj/ — InitializeComponent(), which loads
// the markup through Application.LoadComponent with the file's ms-appx URI, and one field per
// x:Name, typed from its element. Bindings and event hookups are left to the real compiler.
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

public class GenerateXamlHalves : Task
{
    private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
    private const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    // The CLR namespaces the presentation XML namespace stands for. The generated file imports
    // them inside its own namespace block, so the compiler resolves each element name there.
    private static readonly string[] PresentationClrNamespaces =
    {
        "Microsoft.UI.Xaml",
        "Microsoft.UI.Xaml.Controls",
        "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Documents",
        "Microsoft.UI.Xaml.Media",
        "Microsoft.UI.Xaml.Media.Animation",
        "Microsoft.UI.Xaml.Media.Imaging",
        "Microsoft.UI.Xaml.Shapes",
        "Microsoft.UI.Xaml.Navigation",
    };

    [Required] public ITaskItem[] Pages { get; set; } = Array.Empty<ITaskItem>();
    /// <summary>The project's Compile items: a page whose code-behind is not among them is skipped.</summary>
    [Required] public ITaskItem[] Compile { get; set; } = Array.Empty<ITaskItem>();
    [Required] public string OutputDirectory { get; set; } = "";
    [Output] public ITaskItem[] Generated { get; set; } = Array.Empty<ITaskItem>();

    public override bool Execute()
    {
        var generated = new List<ITaskItem>();
        Directory.CreateDirectory(OutputDirectory);
        var compiled = new HashSet<string>(Compile.Select(c => c.GetMetadata("FullPath")));
        foreach (ITaskItem page in Pages)
        {
            if (!compiled.Contains(page.GetMetadata("FullPath") + ".cs"))
            {
                Log.LogMessage(MessageImportance.Low, $"{page.ItemSpec}: its code-behind is not compiled, skipped");
                continue;
            }
            string relative = (page.GetMetadata("Link") is { Length: > 0 } link ? link : page.ItemSpec).Replace('\\', '/');
            XDocument doc;
            try
            {
                doc = XDocument.Load(page.GetMetadata("FullPath"));
            }
            catch (Exception ex)
            {
                Log.LogError(null, "XAMLSTANDIN1", null, page.ItemSpec, 0, 0, 0, 0, $"Cannot read XAML: {ex.Message}");
                continue;
            }

            XElement root = doc.Root!;
            string? xClass = (string?)root.Attribute(XName.Get("Class", XamlNs));
            if (string.IsNullOrEmpty(xClass))
            {
                continue; // a loose resource dictionary has no class to complete
            }

            string? baseType = TypeName(root);
            if (baseType is null)
            {
                Log.LogError(null, "XAMLSTANDIN2", null, page.ItemSpec, 0, 0, 0, 0, $"Root element {root.Name} is not a presentation or using: type");
                continue;
            }

            var fields = new List<(string Type, string Name)>();
            foreach (XElement element in Named(root))
            {
                string? type = TypeName(element);
                if (type is null)
                {
                    Log.LogError(null, "XAMLSTANDIN3", null, page.ItemSpec, 0, 0, 0, 0, $"x:Name on {element.Name}, which is not a presentation or using: type");
                    continue;
                }
                fields.Add((type, (string)element.Attribute(XName.Get("Name", XamlNs))!));
            }

            string code = Render(xClass!, baseType, "ms-appx:///" + relative, fields);
            string outPath = Path.Combine(OutputDirectory, relative.Replace('/', '_') + ".g.cs");
            // Written only when it changes, so an unchanged page does not force a recompile.
            if (!File.Exists(outPath) || File.ReadAllText(outPath) != code)
            {
                File.WriteAllText(outPath, code);
            }
            generated.Add(new TaskItem(outPath));
        }

        Generated = generated.ToArray();
        return !Log.HasLoggedErrors;
    }

    /// <summary>Elements carrying x:Name, outside templates (a template's names belong to each copy it stamps out).</summary>
    private static IEnumerable<XElement> Named(XElement element)
    {
        foreach (XElement child in element.Elements())
        {
            if (child.Attribute(XName.Get("Name", XamlNs)) is not null)
            {
                yield return child;
            }
            if (child.Name.LocalName.EndsWith("Template", StringComparison.Ordinal))
            {
                continue;
            }
            foreach (XElement inner in Named(child))
            {
                yield return inner;
            }
        }
    }

    /// <summary>
    /// The C# type an object element names: a presentation element by its simple name (resolved
    /// through the imported WinUI namespaces), a <c>using:</c> or <c>clr-namespace:</c> element fully
    /// qualified. Null for property elements and other XML namespaces.
    /// </summary>
    private static string? TypeName(XElement element)
    {
        string local = element.Name.LocalName;
        if (local.IndexOf('.') >= 0)
        {
            return null;
        }
        string ns = element.Name.NamespaceName;
        if (ns == PresentationNs)
        {
            return local;
        }
        foreach (string prefix in new[] { "using:", "clr-namespace:" })
        {
            if (ns.StartsWith(prefix, StringComparison.Ordinal))
            {
                string clr = ns.Substring(prefix.Length).Split(';')[0];
                return $"global::{clr}.{local}";
            }
        }
        return null;
    }

    private static string Render(string xClass, string baseType, string uri, List<(string Type, string Name)> fields)
    {
        int dot = xClass.LastIndexOf('.');
        string ns = dot < 0 ? "" : xClass.Substring(0, dot);
        string name = xClass.Substring(dot + 1);

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated>Written by the XAML compiler stand-in (stubs/xaml) from " + uri + "</auto-generated>");
        sb.AppendLine("#nullable disable");
        // The real compiler's output assigns the fields when the markup loads (its connector);
        // this half only declares them, for type-checking the code-behind.
        sb.AppendLine("#pragma warning disable CS0169, CS0649");
        if (ns.Length > 0)
        {
            sb.AppendLine($"namespace {ns}");
            sb.AppendLine("{");
        }
        foreach (string clr in PresentationClrNamespaces)
        {
            sb.AppendLine($"    using {clr};");
        }
        sb.AppendLine();
        sb.AppendLine($"    partial class {name} : {baseType}");
        sb.AppendLine("    {");
        foreach ((string type, string field) in fields)
        {
            sb.AppendLine($"        private {type} {field};");
        }
        sb.AppendLine("        private bool _contentLoaded;");
        sb.AppendLine();
        sb.AppendLine("        public void InitializeComponent()");
        sb.AppendLine("        {");
        sb.AppendLine("            if (_contentLoaded)");
        sb.AppendLine("                return;");
        sb.AppendLine("            _contentLoaded = true;");
        sb.AppendLine($"            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri(\"{uri}\"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        if (ns.Length > 0)
        {
            sb.AppendLine("}");
        }
        return sb.ToString();
    }
}
