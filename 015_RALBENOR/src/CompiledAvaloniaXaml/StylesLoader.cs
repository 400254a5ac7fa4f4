/*
 * Supplies the XAML prefix tables and the resource factories behind an application resource
 * dictionary. Two provider classes each map XML prefixes to lists of CLR namespace and assembly
 * pairs. Each builds its dictionary on the first read of XmlNamespaces, keeps it, and exposes one
 * shared Instance set by a static constructor. The factories in AppResourcesXamlFactories each
 * take an IServiceProvider and call CreateContext to get a build context tied to
 * RalbenorXmlNamespaceProvider.Instance and the AppResources.axaml base URI. Each then returns one
 * new object: either a FontFamily pointing at a font packaged in RALBENOR.Avalonia, or a
 * StreamGeometry parsed from path data.
 */
namespace CompiledAvaloniaXaml {
    using System;
    
    
    public partial class StylesLoader {
        
        internal partial class DefaultXmlNamespaceProvider : Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider {
            
            /// <summary>
            /// The table is built lazily. The first read fills xmlNamespaceCache from
            /// BuildDefaultNamespaces, and every later read returns that same dictionary object, so
            /// all callers share one table for the life of this provider instance.
            /// </summary>
            public virtual System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces {
                get {
                    // A null cache is the only sign that the table has not been built yet. Nothing
                    // here clears it again, so the build runs at most once per instance on a
                    // single thread.
                    if ((this.xmlNamespaceCache == null)) {
                        this.xmlNamespaceCache = BuildDefaultNamespaces();
                    }
                    // Returns the cached dictionary itself, not a copy. Its IReadOnlyDictionary
                    // type keeps callers from adding or removing prefixes through this reference.
                    return this.xmlNamespaceCache;
                }
            }

            /// <summary>
            /// Builds the six-prefix table: the default prefix, three prefixes with empty lists,
            /// and the two project prefixes pages and vm.
            /// </summary>
            private static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> BuildDefaultNamespaces()  {
                // A capacity of 6 matches the six Add calls below: "", x, d, mc, pages and vm. A
                // seventh Add would still work, because the dictionary only grows past its
                // starting capacity.
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>>(6);
                // The empty-string key is the default, unprefixed XML namespace. Its list holds 55
                // pairs, and several CLR namespaces repeat under different assemblies.
                // Avalonia.Controls, for example, is paired with Avalonia.Base, ColorPicker,
                // DataGrid, Avalonia.Controls, ItemsRepeater and Diagnostics. So one unprefixed
                // name is tied to several possible assemblies, not one.
                result.Add(@"", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"Avalonia", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Animation", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Animation.Easings", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Data", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Data.Converters", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Input", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Input.GestureRecognizers", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Input.TextInput", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Layout", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.LogicalTree", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Media", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Media.Imaging", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Media.Transformation", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Styling", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls.ColorPicker"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Collections", @"Avalonia.Controls.ColorPicker"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Controls.ColorPicker"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls.DataGrid"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Collections", @"Avalonia.Controls.DataGrid"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Controls.DataGrid"),
                            CreateNamespaceInfo(@"Avalonia", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Automation", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Embedding", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Presenters", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Shapes", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Templates", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Notifications", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Chrome", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Documents", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls.ItemsRepeater"),
                            CreateNamespaceInfo(@"Avalonia.Layout", @"Avalonia.Controls.ItemsRepeater"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Diagnostics"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Collections", @"Avalonia.Diagnostics"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Diagnostics"),
                            CreateNamespaceInfo(@"Avalonia.Data", @"Avalonia.Markup"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Data", @"Avalonia.Markup"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Xaml.MarkupExtensions", @"Avalonia.Markup.Xaml"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Xaml.Styling", @"Avalonia.Markup.Xaml"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Xaml.Templates", @"Avalonia.Markup.Xaml"),
                            CreateNamespaceInfo(@"Avalonia.Themes.Simple", @"Avalonia.Themes.Simple"),
                            CreateNamespaceInfo(@"Avalonia.Svg.Skia", @"Svg.Controls.Skia.Avalonia"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Custom", @"Xaml.Behaviors.Interactions.Custom"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Custom.Converters", @"Xaml.Behaviors.Interactions.Custom"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Core", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.FileSystem", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Network", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.DragAndDrop", @"Xaml.Behaviors.Interactions.DragAndDrop"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Draggable", @"Xaml.Behaviors.Interactions.Draggable"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Events", @"Xaml.Behaviors.Interactions.Events"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Responsive", @"Xaml.Behaviors.Interactions.Responsive"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactivity", @"Xaml.Behaviors.Interactivity")});
                // The x, d and mc keys are present but map to zero-length arrays. The prefix is in
                // the table, so ContainsKey is true, but it offers no CLR namespace to look a type
                // up in. Adding any of these keys twice would throw, because Dictionary.Add
                // rejects duplicate keys.
                result.Add(@"x", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[0]);
                result.Add(@"d", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[0]);
                result.Add(@"mc", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[0]);
                // pages and vm resolve from the RALBENOR assembly, not from RALBENOR.Avalonia.
                result.Add(@"pages", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"RALBENOR.Pages", @"RALBENOR")});
                // Like pages, vm lists exactly one pair, so a vm-prefixed name has a single
                // namespace and assembly to resolve against.
                result.Add(@"vm", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"RALBENOR.ViewModels", @"RALBENOR")});
                // The mutable Dictionary goes out typed as IReadOnlyDictionary, and each array
                // serves as its IReadOnlyList value.
                return result;
            }

            /// <summary>
            /// The static constructor runs once, before the type's first static member access or
            /// instance creation. That guarantees Instance holds a provider before any code can
            /// read it through the class.
            /// </summary>
            static DefaultXmlNamespaceProvider() {
                Instance = new DefaultXmlNamespaceProvider();
            }
        }

        /// <summary>
        /// Prefix table used by the resource factories below. Its default-prefix list matches
        /// DefaultXmlNamespaceProvider's, and it adds the converters, ralbenor, emucontrols,
        /// emuconverters and sys prefixes.
        /// </summary>
        internal class RalbenorXmlNamespaceProvider : Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider {
            
            /// <summary>
            /// Stays null until the first read of XmlNamespaces. After that it holds the dictionary
            /// from BuildRalbenorNamespaces.
            /// </summary>
            private System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> xmlNamespaceCache;
            
            /// <summary>
            /// Set once by the static constructor. CreateContext reads this field for every
            /// factory, so whatever it holds decides which prefix table every resource build
            /// context receives.
            /// </summary>
            public static Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Instance;
            
            /// <summary>
            /// Works the same way as the default provider's property: the first read builds the
            /// table, and later reads return the same cached dictionary.
            /// </summary>
            public virtual System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces {
                get {
                    // The null check is the only gate, so the seven-prefix table is built at most
                    // once per instance when used from one thread.
                    if ((this.xmlNamespaceCache == null)) {
                        this.xmlNamespaceCache = BuildRalbenorNamespaces();
                    }
                    return this.xmlNamespaceCache;
                }
            }

            /// <summary>
            /// Pairs one CLR namespace with one assembly name in a fresh
            /// AvaloniaXamlIlXmlNamespaceInfo on each call. Neither argument is checked, so empty
            /// or null strings pass straight through into the table.
            /// </summary>
            private static Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string assemblyName)  {
                // The object initializer sets only ClrNamespace and ClrAssemblyName. Nothing else
                // on the info object is assigned here.
                return new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo() {
                        ClrNamespace = clrNamespace,
                        ClrAssemblyName = assemblyName};
            }

            /// <summary>
            /// Builds the table used by resource factories. Unlike the default table, it has no d,
            /// mc, pages or vm keys, and it keeps the same 55-pair default list.
            /// </summary>
            private static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> BuildRalbenorNamespaces()  {
                // Capacity 7 matches the seven prefixes added below: the default one, x,
                // converters, ralbenor, emucontrols, emuconverters and sys.
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>>(7);
                // This default-prefix list pairs the same namespaces with the same assemblies in
                // the same order as the default provider's list. A change to one list is not
                // reflected in the other.
                result.Add(@"", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"Avalonia", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Animation", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Animation.Easings", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Data", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Data.Converters", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Input", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Input.GestureRecognizers", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Input.TextInput", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Layout", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.LogicalTree", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Media", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Media.Imaging", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Media.Transformation", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Styling", @"Avalonia.Base"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls.ColorPicker"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Collections", @"Avalonia.Controls.ColorPicker"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Controls.ColorPicker"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls.DataGrid"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Collections", @"Avalonia.Controls.DataGrid"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Controls.DataGrid"),
                            CreateNamespaceInfo(@"Avalonia", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Automation", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Embedding", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Presenters", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Shapes", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Templates", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Notifications", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Chrome", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Documents", @"Avalonia.Controls"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Controls.ItemsRepeater"),
                            CreateNamespaceInfo(@"Avalonia.Layout", @"Avalonia.Controls.ItemsRepeater"),
                            CreateNamespaceInfo(@"Avalonia.Controls", @"Avalonia.Diagnostics"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Collections", @"Avalonia.Diagnostics"),
                            CreateNamespaceInfo(@"Avalonia.Controls.Primitives", @"Avalonia.Diagnostics"),
                            CreateNamespaceInfo(@"Avalonia.Data", @"Avalonia.Markup"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Data", @"Avalonia.Markup"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Xaml.MarkupExtensions", @"Avalonia.Markup.Xaml"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Xaml.Styling", @"Avalonia.Markup.Xaml"),
                            CreateNamespaceInfo(@"Avalonia.Markup.Xaml.Templates", @"Avalonia.Markup.Xaml"),
                            CreateNamespaceInfo(@"Avalonia.Themes.Simple", @"Avalonia.Themes.Simple"),
                            CreateNamespaceInfo(@"Avalonia.Svg.Skia", @"Svg.Controls.Skia.Avalonia"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Custom", @"Xaml.Behaviors.Interactions.Custom"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Custom.Converters", @"Xaml.Behaviors.Interactions.Custom"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Core", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.FileSystem", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Network", @"Xaml.Behaviors.Interactions"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.DragAndDrop", @"Xaml.Behaviors.Interactions.DragAndDrop"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Draggable", @"Xaml.Behaviors.Interactions.Draggable"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Events", @"Xaml.Behaviors.Interactions.Events"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactions.Responsive", @"Xaml.Behaviors.Interactions.Responsive"),
                            CreateNamespaceInfo(@"Avalonia.Xaml.Interactivity", @"Xaml.Behaviors.Interactivity")});
                // Only x carries over as an empty-list key. A d- or mc-prefixed name has no entry
                // at all in this table, rather than an empty one.
                result.Add(@"x", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[0]);
                // converters points at a single namespace, RALBENOR.Avalonia.Converters, inside
                // the RALBENOR.Avalonia assembly.
                result.Add(@"converters", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"RALBENOR.Avalonia.Converters", @"RALBENOR.Avalonia")});
                // ralbenor maps the RALBENOR.Avalonia namespace in the assembly of the same name.
                // Names under this prefix are looked up only in that root namespace, not in its
                // sub-namespaces such as Converters.
                result.Add(@"ralbenor", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"RALBENOR.Avalonia", @"RALBENOR.Avalonia")});
                // emucontrols maps a single namespace, RALBENOR.Avalonia.Views.Controls.
                result.Add(@"emucontrols", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"RALBENOR.Avalonia.Views.Controls", @"RALBENOR.Avalonia")});
                // emuconverters resolves from the RALBENOR assembly, while converters, ralbenor and
                // emucontrols resolve from RALBENOR.Avalonia.
                result.Add(@"emuconverters", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"RALBENOR.Pages.Converters", @"RALBENOR")});
                // sys pairs the System namespace with the netstandard assembly name instead of a
                // platform-specific core library name.
                result.Add(@"sys", new Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[] {
                            CreateNamespaceInfo(@"System", @"netstandard")});
                // The result holds exactly the seven keys added above; a duplicate key would have
                // thrown before reaching this return.
                return result;
            }

            /// <summary>
            /// The runtime runs this static constructor once. So
            /// StylesLoader.RalbenorXmlNamespaceProvider.Instance is already set when CreateContext
            /// first reads it.
            /// </summary>
            static RalbenorXmlNamespaceProvider() {
                Instance = new RalbenorXmlNamespaceProvider();
            }
        }

        private partial class AppResourcesXamlFactories {
            
            /// <summary>
            /// Builds its context through CreateContext, as the other factories do, and returns the
            /// same JetBrains Mono family as CreateJetBrainsMonoFont. Each call creates a new
            /// FontFamily object.
            /// </summary>
            public static object XamlResourceLoader(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // The cast to IUriContext requires the build context to implement that interface,
                // or it throws InvalidCastException. In the font source, the part before '#' gives
                // the location and the part after it gives the family name, here JetBrains Mono.
                return new Avalonia.Media.FontFamily(((Avalonia.Markup.Xaml.IUriContext)(context)).BaseUri, @"avares://RALBENOR.Avalonia/Assets/Fonts/#JetBrains Mono");
            }

            /// <summary>
            /// Pass null to skip the root lookup. Otherwise the provider is asked for
            /// IRootObjectProvider, and its root becomes the context's ouv.
            /// </summary>
            public static AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> CreateContext(System.IServiceProvider serviceProvider)  {
                // Every factory gets its context from here. So the prefix table is always
                // RalbenorXmlNamespaceProvider's, never DefaultXmlNamespaceProvider's, and the base URI
                // is always the AppResources.axaml document in the RALBENOR assembly.
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = new AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[] {
                            ((object)(StylesLoader.RalbenorXmlNamespaceProvider.Instance))}, @"avares://RALBENOR/Styles/AppResources.axaml");
                // With a null provider, no root is looked up, and the context keeps only what its
                // constructor received.
                if ((serviceProvider != null)) {
                    // GetService returns null when the provider offers no IRootObjectProvider, and
                    // the next check then leaves ouv untouched.
                    object rootObject = serviceProvider.GetService(typeof(Avalonia.Markup.Xaml.IRootObjectProvider));
                    if ((rootObject != null)) {
                        // Swaps the service object for the root it reports, so rootObject now
                        // holds the document root, not the provider service.
                        rootObject = ((Avalonia.Markup.Xaml.IRootObjectProvider)(rootObject)).RootObject;
                        // The direct cast throws InvalidCastException if the root is anything
                        // other than a ResourceDictionary. A null RootObject casts to null and
                        // stores null in ouv.
                        context.ouv = ((Avalonia.Controls.ResourceDictionary)(rootObject));
                    }
                }
                // The context is returned whether or not a root was found. Callers cannot tell
                // from the result whether ouv was set here.
                return context;
            }
            
            /// <summary>
            /// Each call returns a new FontFamily for JetBrains Mono from the RALBENOR.Avalonia
            /// Assets/Fonts folder.
            /// </summary>
            public static object CreateJetBrainsMonoFont(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // The source is an absolute avares URI, so the font location comes from the string
                // itself. The base URI from the context only comes into play for relative sources.
                return new Avalonia.Media.FontFamily(((Avalonia.Markup.Xaml.IUriContext)(context)).BaseUri, @"avares://RALBENOR.Avalonia/Assets/Fonts/#JetBrains Mono");
            }
            
            /// <summary>
            /// Passes the same base URI and source string as CreateJetBrainsMonoFont. The two
            /// results name the same family but are distinct objects.
            /// </summary>
            public static object CreateJetBrainsMonoFontAlternate(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                return new Avalonia.Media.FontFamily(((Avalonia.Markup.Xaml.IUriContext)(context)).BaseUri, @"avares://RALBENOR.Avalonia/Assets/Fonts/#JetBrains Mono");
            }
            
            /// <summary>
            /// Loads Fira Code through the resm scheme rather than avares.
            /// </summary>
            public static object CreateFiraCodeFont(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // In the resm form, the resource is named by its dotted path. The assembly query
                // selects RALBENOR.Avalonia, and the text after '#' gives the family name, Fira
                // Code.
                return new Avalonia.Media.FontFamily(((Avalonia.Markup.Xaml.IUriContext)(context)).BaseUri, @"resm:RALBENOR.Avalonia.Assets.Fonts.FiraCode-Medium.ttf?assembly=RALBENOR.Avalonia#Fira Code");
            }
            
            /// <summary>
            /// Loads the Pe-icon-7-stroke family with the same resm pattern as the Fira Code font.
            /// </summary>
            public static object CreateIconFont(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // The family name after '#' must match the name stored inside the font file, or
                // the family may not resolve to that font.
                return new Avalonia.Media.FontFamily(((Avalonia.Markup.Xaml.IUriContext)(context)).BaseUri, @"resm:RALBENOR.Avalonia.Assets.Fonts.Pe-icon-7-stroke.ttf?assembly=RALBENOR.Avalonia#Pe-icon-7-stroke");
            }
            
            /// <summary>
            /// Returns a new StreamGeometry on every call, so each caller gets a geometry it does
            /// not share with other callers.
            /// </summary>
            public static object CreateLogoMarkGeometry(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // The string uses SVG-style path data. Lowercase commands such as c and a are
                // relative to the current point, uppercase ones such as M and Q are absolute, and
                // numbers may start with a bare dot or minus sign, as in -.57. Malformed data
                // throws when the factory runs, not before.
                return Avalonia.Media.StreamGeometry.Parse(@"
                M106.74,95.84c-.57-.57-.91-.62-1.39.14a33.42,33.42,0,0,1-5.31,6.2c-1.38,1.33-3,2.29-4.44,3.57a1.22,1.22,0,0,0-.85.25A29.85,29.85,0,0,1,81,110.4a31.86,31.86,0,0,1-15.530-2.77,24.27,24.27,0,0,0-3.52-1.7A33.68,33.68,0,0,1,51.36,95.34c-.65-1.14-1.3-2.26-1.84-3.46a31.53,31.53,0,0,1-1.4-22.76A32,32,0,0,1,71,47.62a34.25,34.25,0,0,1,9.48-.81,32.89,32.89,0,0,1,8.82,1.7,46.830,46.830,0,0,1,5.93,2.75A32.59,32.59,0,0,1,106,61.84c.26-.27.51-.54.77-.8l45.46-45.41A47.15,47.15,0,0,0,155.63,12a7.58,7.58,0,0,0-1.56-10.55,7.75,7.75,0,0,0-10.15,1Q128.21,18.1,112.53,33.8c-2.08,2.08-4.19,4.15-6.29,6.22a3.55,3.55,0,0,1-1.11-.45c-1.32-.8-2.62-1.62-4-2.35a47.4,47.4,0,0,0-22.76-5.66c-1.22,0-2.43.16-3.63.19a33.71,33.71,0,0,0-6.66.93,52.4,52.4,0,0,0-8.46,2.8A46.79,46.79,0,0,0,43,47.56a41.61,41.61,0,0,0-5.77,8.36,44,44,0,0,0-5.55,19.36,53.07,53.07,0,0,0,.79,13.42,49.51,49.51,0,0,0,5.12,13.49c.78,1.41,1.83,2.65,2.48,4.13-.18.43-.63.57-.93.88q-18.45,18.48-36.92,37A7,7,0,0,0,.3,151.3a7.43,7.43,0,0,0,8.87,5.45,9.43,9.43,0,0,0,4.73-2.86L47,120.77c1.34-1.34,2.63-2.73,4.07-4,1.21.78,2.4,1.61,3.65,2.33A46.54,46.54,0,0,0,65,123.6a41.26,41.26,0,0,0,10.33,1.83,51.54,51.54,0,0,0,11.44-.54,48.9,48.9,0,0,0,10.4-3.13,59.92,59.92,0,0,0,8.8-4.88c.84.21,1.23,1,1.78,1.51q18.26,18.2,36.46,36.42a7.64,7.64,0,0,0,10.48.13c3.25-3,3.32-7.78-.09-11.2Q130.71,119.76,106.74,95.84Z
            ");
            }
            
            /// <summary>
            /// Parses a fresh StreamGeometry from its path string on each call, like
            /// CreateLogoMarkGeometry.
            /// </summary>
            public static object CreateLogoTextGeometry(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // The data holds two figures, each closed by Z. The second starts at the absolute
                // point M174,70.61 after the first figure closes.
                return Avalonia.Media.StreamGeometry.Parse(@"
                M333.47,57.92a10,10,0,0,0-.18-1.89A7.41,7.41,0,0,0,322.47,51a7.52,7.52,0,0,0-3.92,6.85c0,3.11,0,6.22,0,9.33,0,5.08-.09,10.15,0,15.23.1,6-5.5,10.33-10.16,10.17-4.25-.14-8.57-3.9-9.24-7.39a24.48,24.48,0,0,1-.39-4.69c0-7.63,0-15.27,0-22.91a7.56,7.56,0,0,0-9.44-7.28A7.46,7.46,0,0,0,283.81,57c0,1.8-.05,3.6-.08,5.4,0,.2,0,.41,0,.61-3.46-6.73-8.74-11-16.17-12.45s-14,.11-19.53,5.45c-6.12-5.8-13.24-7.19-21.19-5s-13,7.55-15.45,15.61c-.42-.72-.74-1.29-1.07-1.85s-.68-1.12-1-1.66c-4.87-7.12-11.37-11.74-20-13a25.87,25.87,0,0,0-18.34,3.82c-7.48,4.92-12.35,11.61-13.47,20.69a29.4,29.4,0,0,0,1.08,12.74,27.55,27.55,0,0,0,6.4,10.57,28.33,28.33,0,0,0,12.9,8.07,28.73,28.73,0,0,0,12.58.6,24.92,24.92,0,0,0,13.13-6.19A7.2,7.2,0,1,0,193.58,90a4.17,4.17,0,0,1-.62.49,13.46,13.46,0,0,1-8.34,1.88,13.75,13.75,0,0,1-10.49-6,11,11,0,0,1-.72-1.34h36.38c.77,0,.77,0,.77.78,0,4.46,0,8.92,0,13.39a10.91,10.91,0,0,0,.21,2.13,7.48,7.48,0,0,0,14.77-1.82c0-3.15-.07-6.3-.08-9.46q0-8.77,0-17.56a10.31,10.31,0,0,1,.21-2.07,7.64,7.64,0,0,1,9-5.65,7.87,7.87,0,0,1,5.88,7.59c-.07,9.39,0,18.79-.05,28.19a3,3,0,0,0,.06.67,7.62,7.62,0,0,0,15-1.67q0-13,0-26.1a14.49,14.49,0,0,1,.21-2.8,7.48,7.48,0,0,1,8.45-6,7.67,7.67,0,0,1,6.46,7.52c0,9.11,0,18.22,0,27.33a7.5,7.5,0,0,0,7.15,7.61,7.42,7.42,0,0,0,7.76-6.6c.15-2.14,0-4.29,0-6.44V92.31l.17,0c.2.39.39.78.59,1.18a22.77,22.77,0,0,0,8.61,9.77,25.31,25.31,0,0,0,20.34,3A23.56,23.56,0,0,0,333,86.45a72.93,72.93,0,0,0,.49-8.74C333.53,71.1,333.49,64.51,333.47,57.92ZM174,70.61a13.94,13.94,0,0,1,22.94,0Z
            ");
            }
            
            /// <summary>
            /// Returns a new geometry made only of straight segments.
            /// </summary>
            public static object CreateTrademarkTGeometry(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // Mixes absolute H and V with relative h and v commands, so each segment's end
                // depends on the point reached before it.
                return Avalonia.Media.StreamGeometry.Parse(@"
                M337.89,51H336v-.67h4.51V51h-1.86v5.42h-.79V51Z
            ");
            }
            
            /// <summary>
            /// Returns a new geometry whose outline mixes relative cubic curves with straight
            /// segments.
            /// </summary>
            public static object CreateTrademarkMGeometry(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // Includes zero-length h0 segments, which the parser accepts as ordinary commands.
                return Avalonia.Media.StreamGeometry.Parse(@"
                M346.35,53.75c0-.85-.1-1.87-.09-2.63h0c-.21.71-.46,1.47-.77,2.31l-1.07,3h-.6l-1-2.9c-.29-.86-.53-1.64-.7-2.37h0c0,.76-.06,1.78-.12,2.69l-.16,2.61h-.75l.42-6.09h1l1,2.94c.25.75.46,1.42.61,2.05h0c.15-.61.37-1.28.64-2.05l1.08-2.94h1l.38,6.09h-.77Z
            ");
            }
            
            /// <summary>
            /// Returns a new geometry built from absolute coordinates only.
            /// </summary>
            public static object CreateNumberGeometry(System.IServiceProvider serviceProvider) {
                AppResourceFactories.BuildContext<Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
                // The data holds three figures, each starting with M and ending with Z. S is a
                // smooth cubic whose first control point mirrors the previous curve's second one,
                // so removing the C before an S changes that curve's shape.
                return Avalonia.Media.StreamGeometry.Parse(@"
                M0,0 L0,5.9 L41.8,5.9 L10,65.1 L16.3,67.4 L52.7,0 Z M92.9,8.9 C88,3,82,0,74.9,0 C68.3,0,62.4,2.8,57.3,8.4 C52.2,13.9,49.7,22.8,49.7,34.8 C49.7,44.5,52.1,52.4,56.8,58.3 C61.5,64.3,67.7,67.3,75.2,67.3 C82.3,67.3,88.3,64.2,93.1,58.1 C97.8,52.1,100.2,43.9,100.2,33.9 C100.1,23.2,97.7,14.8,92.9,8.9 Z M93,33.5 C93,41.6,91.3,48.4,87.9,53.6 S80.2,61.4,74.7,61.4 C69.4,61.4,65.3,58.9,61.9,53.9 C58.5,48.8,56.8,42,56.8,33.7 C56.8,25.5,58.6,18.7,62,13.6 S69.7,6,74.9,6 C80.4,6,84.7,8.5,88,13.7 S93,25.6,93,33.5 Z
            ");
            }
        }
    }
}
