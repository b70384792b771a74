// Stand-in for the phone SDK's XAML markup compile: for each .xaml with x:Class, the partial class with
// InitializeComponent (loading the XAML at run time) and one field per x:Name outside templates and styles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace XamlMarkup
{
    [Generator]
    public sealed class XamlMarkupGenerator : IIncrementalGenerator
    {
        private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static readonly string[] PresentationClrNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes",
            "System.Windows.Data", "System.Windows.Documents"
        };

        // Names below these elements belong to the namescope of each copy, not to the file.
        private static readonly string[] TemplateElements = { "DataTemplate", "ControlTemplate", "ItemsPanelTemplate", "Style" };

        private static readonly DiagnosticDescriptor BadXaml = new DiagnosticDescriptor(
            "XAML001", "XAML not read", "{0}: {1}", "XamlMarkup", DiagnosticSeverity.Error, true);

        private static readonly DiagnosticDescriptor UnknownType = new DiagnosticDescriptor(
            "XAML002", "Unknown XAML type", "{0}: no type for <{1}> (field {2} typed object)", "XamlMarkup", DiagnosticSeverity.Warning, true);

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            IncrementalValuesProvider<XamlFile> files = context.AdditionalTextsProvider
                .Where(file => file.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Combine(context.AnalyzerConfigOptionsProvider)
                .Select((pair, cancellation) =>
                {
                    string componentPath;
                    pair.Right.GetOptions(pair.Left).TryGetValue("build_metadata.AdditionalFiles.ComponentPath", out componentPath);
                    SourceText text = pair.Left.GetText(cancellation);
                    return new XamlFile(pair.Left.Path, componentPath, text == null ? null : text.ToString());
                });
            context.RegisterSourceOutput(files.Combine(context.CompilationProvider), (output, pair) => Generate(output, pair.Left, pair.Right));
        }

        private static void Generate(SourceProductionContext output, XamlFile file, Compilation compilation)
        {
            if (file.Text == null)
            {
                return;
            }
            XElement root;
            try
            {
                root = XDocument.Parse(file.Text).Root;
            }
            catch (Exception e)
            {
                output.ReportDiagnostic(Diagnostic.Create(BadXaml, Location.None, file.Path, e.Message));
                return;
            }
            XAttribute classAttribute = root.Attribute(XName.Get("Class", XamlNamespace));
            if (classAttribute == null)
            {
                return;
            }
            string fullName = classAttribute.Value.Trim();
            int dot = fullName.LastIndexOf('.');
            string ns = dot < 0 ? null : fullName.Substring(0, dot);
            string className = fullName.Substring(dot + 1);
            string componentPath = string.IsNullOrEmpty(file.ComponentPath) ? System.IO.Path.GetFileName(file.Path) : file.ComponentPath;
            string uri = "/" + compilation.AssemblyName + ";component/" + componentPath;

            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            HashSet<string> seen = new HashSet<string>();
            if (!(root.Name.LocalName == "Application" && root.Name.NamespaceName == PresentationNamespace))
            {
                foreach (XElement element in root.Descendants())
                {
                    string name = NameOf(element);
                    if (name == null || IsInsideTemplate(element, root) || !seen.Add(name))
                    {
                        continue;
                    }
                    string type = ResolveType(compilation, element.Name);
                    if (type == null)
                    {
                        output.ReportDiagnostic(Diagnostic.Create(UnknownType, Location.None, file.Path, element.Name.LocalName, name));
                        type = "System.Object";
                    }
                    fields.Add(new KeyValuePair<string, string>(name, type));
                }
            }

            StringBuilder code = new StringBuilder();
            code.AppendLine("// <auto-generated> by the XamlMarkup stand-in from " + componentPath + " </auto-generated>");
            code.AppendLine("#pragma warning disable");
            if (ns != null)
            {
                code.AppendLine("namespace " + ns + " {");
            }
            code.AppendLine("    partial class " + className + " {");
            code.AppendLine("        private bool _contentLoaded;");
            code.AppendLine("        public void InitializeComponent() {");
            code.AppendLine("            if (_contentLoaded) return;");
            code.AppendLine("            _contentLoaded = true;");
            code.AppendLine("            global::System.Windows.Application.LoadComponent(this, new global::System.Uri(\"" + uri + "\", global::System.UriKind.Relative));");
            foreach (KeyValuePair<string, string> field in fields)
            {
                code.AppendLine("            this." + field.Key + " = ((global::" + field.Value + ")(this.FindName(\"" + field.Key + "\")));");
            }
            code.AppendLine("        }");
            foreach (KeyValuePair<string, string> field in fields)
            {
                code.AppendLine("        internal global::" + field.Value + " " + field.Key + ";");
            }
            code.AppendLine("    }");
            if (ns != null)
            {
                code.AppendLine("}");
            }
            output.AddSource(componentPath.Replace('/', '_').Replace('\\', '_') + ".g.cs", SourceText.From(code.ToString(), Encoding.UTF8));
        }

        // x:Name, or Name on an object element (not a property element).
        private static string NameOf(XElement element)
        {
            if (element.Name.LocalName.IndexOf('.') >= 0)
            {
                return null;
            }
            XAttribute name = element.Attribute(XName.Get("Name", XamlNamespace)) ?? element.Attribute("Name");
            return name == null || name.Value.Length == 0 ? null : name.Value;
        }

        private static bool IsInsideTemplate(XElement element, XElement root)
        {
            for (XElement parent = element.Parent; parent != null && parent != root; parent = parent.Parent)
            {
                if (TemplateElements.Contains(parent.Name.LocalName))
                {
                    return true;
                }
            }
            return false;
        }

        // The full name of the type an element stands for, by the same xmlns rules as the run-time loader.
        private static string ResolveType(Compilation compilation, XName name)
        {
            string xmlNamespace = name.NamespaceName;
            IEnumerable<string> candidates;
            if (xmlNamespace == PresentationNamespace)
            {
                candidates = PresentationClrNamespaces.Select(ns => ns + "." + name.LocalName);
            }
            else if (xmlNamespace.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string spec = xmlNamespace.Substring("clr-namespace:".Length);
                int semicolon = spec.IndexOf(';');
                if (semicolon >= 0)
                {
                    spec = spec.Substring(0, semicolon);
                }
                candidates = new[] { spec.Trim() + "." + name.LocalName };
            }
            else
            {
                return null;
            }
            foreach (string candidate in candidates)
            {
                INamedTypeSymbol type = compilation.GetTypeByMetadataName(candidate);
                if (type != null)
                {
                    return candidate;
                }
            }
            return null;
        }

        private sealed class XamlFile : IEquatable<XamlFile>
        {
            public XamlFile(string path, string componentPath, string text)
            {
                Path = path;
                ComponentPath = componentPath;
                Text = text;
            }

            public string Path { get; }

            public string ComponentPath { get; }

            public string Text { get; }

            public bool Equals(XamlFile other)
            {
                return other != null && Path == other.Path && ComponentPath == other.ComponentPath && Text == other.Text;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as XamlFile);
            }

            public override int GetHashCode()
            {
                return (Path ?? "").GetHashCode() ^ (Text ?? "").GetHashCode();
            }
        }
    }
}
