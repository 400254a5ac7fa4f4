/*
 * Builds the values held by an Avalonia resource dictionary and the XML prefix table that goes
 * with it. Each static factory in bf takes an IServiceProvider, passes it to b, keeps the result
 * as context and returns a newly made object on every call. Those objects are geometries parsed
 * from path text, converters set up with fixed true and false values, or BooleanToBrushConverter
 * instances whose two brushes are looked up by resource key through context. The brush factories
 * follow one order: create the converter, pass it to context.oux, resolve and assign the false
 * brush, then the true brush, then call context.b and return. bg maps each XML prefix to the CLR
 * namespace and assembly pairs behind it, builds that map on first read and reuses it, and keeps
 * one shared instance in paa.
 */
namespace CompiledAvaloniaXaml
{
    public partial class gjp
    {
        private partial class bf
        {
            /// <summary>
            /// Each call parses the path text again and returns a new geometry object, so two
            /// requests for this resource get two separate instances unless the caller keeps the
            /// first.
            /// </summary>
            public static object l(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                // The path uses only absolute commands (uppercase M, L, H, V, C, S and Z), so
                // every coordinate is in one space with no running offsets: its points lie between
                // about x 110.1 and 251 and y 12.3 and 22.7. The line break and indentation inside
                // the @-string are passed to Parse as part of the text.
                return global::Avalonia.Media.StreamGeometry.Parse(@"
                M118.6,12.6 L114.7,17.2 V22.5 H114 V17.2 L110.1,12.6 H111 L114.3,16.5 L117.6,12.6 H118.6 Z M126.5,12.6 V13.2 H121.9 V17.2 H126.4 V17.8 H121.9 V21.8 H126.7 V22.4 H121 V12.5 L126.5,12.6 L126.5,12.6 Z M133.4,12.6 L138,22.6 H137.2 L135.6,19.2 H130.8 L129.2,22.6 H128.4 L133,12.6 H133.4 Z M135.3,18.5 L133.2,13.8 L131.1,18.5 H135.3 Z M140.5,12.6 H143 C144.1,12.6,144.9,12.8,145.4,13.3 C146,13.8,146.2,14.4,146.2,15.2 C146.2,16.3,145.6,17.1,144.3,17.6 C144.6,17.8,145.1,18.3,145.6,19.1 L147.8,22.5 H147 L145.3,19.8 C144.7,18.9,144.3,18.3,144,18.1 S143.2,17.8,142.6,17.8 H141.3 V22.6 H140.5 V12.6 Z M141.2,13.3 V17.2 H142.8 C143.6,17.2,144.3,17,144.7,16.7 S145.4,15.9,145.4,15.3 C145.4,14.7,145.2,14.2,144.7,13.9 C144.3,13.6,143.6,13.4,142.8,13.4 H141.2 V13.3 Z M154.7,13.1 V14 C153.8,13.5,153.1,13.2,152.5,13.2 C151.9,13.2,151.4,13.4,151,13.7 C150.6,14.1,150.4,14.5,150.4,15 C150.4,15.4,150.5,15.7,150.8,16 C151,16.3,151.5,16.6,152.3,16.9 S153.6,17.4,153.9,17.6 S154.5,18.1,154.8,18.4 C155,18.8,155.2,19.2,155.2,19.8 C155.2,20.6,154.9,21.2,154.4,21.7 C153.8,22.2,153.2,22.5,152.4,22.5 S150.7,22.2,149.9,21.6 V20.7 C150.9,21.4,151.7,21.8,152.4,21.8 C153,21.8,153.5,21.6,153.9,21.2 S154.5,20.4,154.5,19.8 C154.5,19.4,154.4,19,154.1,18.7 C153.8,18.4,153.3,18,152.6,17.8 C151.8,17.5,151.3,17.3,151,17.1 S150.4,16.7,150.2,16.3 C150,16,149.9,15.5,149.9,15 C149.9,14.3,150.2,13.7,150.7,13.1 C151.3,12.6,151.9,12.3,152.7,12.3 C153.2,12.5,154,12.7,154.7,13.1 Z M168.4,12.5 C169.9,12.5,171.1,13,172.1,14 S173.6,16.2,173.6,17.6 S173.1,20.2,172.1,21.2 S169.8,22.7,168.4,22.7 C166.9,22.7,165.7,22.2,164.7,21.2 S163.2,19,163.2,17.6 S163.7,15,164.7,14 S166.9,12.5,168.4,12.5 Z M168.4,22 C169.6,22,170.7,21.6,171.5,20.7 C172.3,19.9,172.8,18.8,172.8,17.6 S172.4,15.3,171.5,14.5 C170.7,13.7,169.6,13.2,168.4,13.2 C167.2,13.2,166.1,13.6,165.3,14.5 C164.4,15.3,164,16.4,164,17.6 S164.4,19.9,165.3,20.7 C166.1,21.5,167.2,22,168.4,22 Z M181.9,12.6 V13.2 H177.6 V17 H181.5 V17.6 H177.6 V22.5 H176.8 V12.6 H181.9 Z M189.8,12.6 H192.5 C193.5,12.6,194.3,12.8,194.9,13.3 C195.5,13.8,195.7,14.4,195.7,15.2 C195.7,16,195.4,16.7,194.9,17.1 C194.3,17.6,193.5,17.8,192.4,17.8 H190.5 V22.4 H189.7 V12.6 H189.8 Z M190.6,13.3 V17.3 H192.4 C193.2,17.3,193.9,17.1,194.3,16.8 S194.9,16,194.9,15.3 C194.9,14.7,194.7,14.2,194.3,13.8 C193.9,13.4,193.3,13.3,192.5,13.3 C192.5,13.3,190.6,13.3,190.6,13.3 Z M201.1,12.6 L205.7,22.6 H204.9 L203.3,19.2 H198.5 L196.9,22.6 H196.1 L200.7,12.6 H201.1 Z M203.1,18.5 L201,13.8 L198.9,18.5 H203.1 Z M212.9,13.1 V14 C212,13.5,211.3,13.2,210.7,13.2 C210.1,13.2,209.6,13.4,209.2,13.7 C208.8,14.1,208.6,14.5,208.6,15 C208.6,15.4,208.7,15.7,209,16 C209.2,16.3,209.7,16.6,210.5,16.9 S211.8,17.4,212.1,17.6 S212.7,18.1,213,18.4 C213.2,18.8,213.4,19.2,213.4,19.8 C213.4,20.6,213.1,21.2,212.6,21.7 C212,22.2,211.4,22.5,210.6,22.5 S208.9,22.2,208.1,21.6 V20.7 C209.1,21.4,209.9,21.8,210.6,21.8 C211.2,21.8,211.7,21.6,212.1,21.2 S212.7,20.4,212.7,19.8 C212.7,19.4,212.6,19,212.3,18.7 C212,18.4,211.5,18,210.8,17.8 C210,17.5,209.5,17.3,209.2,17.1 S208.6,16.7,208.4,16.3 C208.2,16,208.1,15.5,208.1,15 C208.1,14.3,208.4,13.7,208.9,13.1 C209.5,12.6,210.1,12.3,210.9,12.3 C211.4,12.5,212.1,12.7,212.9,13.1 Z M221,13.1 V14 C220.1,13.5,219.4,13.2,218.8,13.2 C218.2,13.2,217.7,13.4,217.3,13.7 C216.9,14.1,216.7,14.5,216.7,15 C216.7,15.4,216.8,15.7,217.1,16 C217.3,16.3,217.8,16.6,218.6,16.9 S219.9,17.4,220.2,17.6 S220.8,18.1,221.1,18.4 C221.3,18.8,221.5,19.2,221.5,19.8 C221.5,20.6,221.2,21.2,220.7,21.7 C220.1,22.2,219.5,22.5,218.7,22.5 S217,22.2,216.2,21.6 V20.7 C217.2,21.4,218,21.8,218.7,21.8 C219.3,21.8,219.8,21.6,220.2,21.2 S220.8,20.4,220.8,19.8 C220.8,19.4,220.7,19,220.4,18.7 C220.1,18.4,219.6,18,218.9,17.8 C218.1,17.5,217.6,17.3,217.3,17.1 S216.7,16.7,216.5,16.3 C216.3,16,216.2,15.5,216.2,15 C216.2,14.3,216.5,13.7,217,13.1 C217.6,12.6,218.2,12.3,219,12.3 C219.5,12.5,220.2,12.7,221,13.1 Z M225.2,12.6 V22.5 H224.4 V12.6 H225.2 Z M233.6,12.5 C235.1,12.5,236.3,13,237.3,14 S238.8,16.2,238.8,17.6 S238.3,20.2,237.3,21.2 S235,22.7,233.6,22.7 C232.1,22.7,230.9,22.2,229.9,21.2 S228.4,19,228.4,17.6 S228.9,15,229.9,14 C230.9,13,232.1,12.5,233.6,12.5 Z M233.6,22 C234.8,22,235.9,21.6,236.7,20.7 C237.5,19.9,238,18.8,238,17.6 S237.6,15.3,236.7,14.5 C235.9,13.7,234.8,13.2,233.6,13.2 C232.4,13.2,231.3,13.6,230.5,14.5 C229.6,15.3,229.2,16.4,229.2,17.6 S229.6,19.9,230.5,20.7 C231.4,21.5,232.4,22,233.6,22 Z M251,12.6 V22.5 H250.4 L242.9,13.8 V22.5 H242 V12.6 H242.6 L250.1,21.3 V12.6 C250.1,12.6,251,12.6,251,12.6 Z
            ");
            }
            /// <summary>
            /// Same pattern as l: a fresh geometry is parsed from literal path text on each call.
            /// </summary>
            public static object m(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                // Also absolute commands only (M, H, L, V, C and Z, with no S). Its coordinates,
                // control points included, span y 29.7 to 56.3, below the 12.3 to 22.7 band used
                // by l, so the two shapes would not overlap if drawn in one coordinate space.
                return global::Avalonia.Media.StreamGeometry.Parse(@"
                M118.3,31.8 H116.9 L110.1,39.4 V40.4 H112.7 V48 C112.7,52.6,115.4,54.7,119,54.8 C119,54.8,121.3,55.1,124.8,53.7 V49.6 C123.2,50.4,122,50.7,121,50.6 C118.5,50.3,118.3,48.6,118.3,47.9 V40.4 H124.8 V36.6 H118.3 V31.8 Z M224.6,36.3 C220.4,36.2,218.6,39.1,218.6,39.1 V36.6 H213 V54.5 H218.7 V43 C218.7,43,220.1,40.1,222.7,40 C222.7,40,225.4,39.8,225.4,43.5 V54.5 H231 V43.3 C230.9,38.5,227.8,36.4,224.6,36.3 Z M244.7,36.3 C240.5,36.2,238.7,39.1,238.7,39.1 V36.6 H233 V54.5 H238.7 V43 C238.7,43,240.1,40.1,242.7,40 C242.7,40,245.4,39.8,245.4,43.5 V54.5 H251 V43.3 C251,38.5,247.8,36.4,244.7,36.3 Z M140.7,46.1 C140.7,41.6,142.8,39.3,142.8,39.3 C141.8,37.7,140.1,36.2,136.9,36.4 C133.5,36.6,131.5,39.4,131.5,39.4 V29.7 H125.9 V54.5 H131.5 V43.2 C131.5,43.2,133.2,40.5,135.1,40.5 C135.1,40.5,138,40.1,138.1,43.8 V54.2 H144.7 C142.7,53,140.7,50,140.7,46.1 Z M186.4,36.4 C182.2,36.4,179.5,40.2,179.5,40.2 C177.8,36.2,173.3,36.4,173.3,36.4 C168.8,36.4,166.9,39.1,166.9,39.1 V36.8 H159.1 C161.5,38.1,164.1,40.9,164.2,45.7 C164.3,50,162.2,53.3,159.8,54.5 H166.9 V42.6 C166.9,42.6,169,40.2,170.9,40.2 C170.9,40.2,174.5,40,174.5,43.8 V54.5 H180.1 V43.2 C180.1,43.2,181.9,40.2,184.4,40.2 C187.6,40.2,187.7,43.7,187.7,43.7 V54.5 H193.4 V43.2 C193.2,35.9,186.4,36.4,186.4,36.4 Z M210.5,49.6 V41.3 C210.5,41.3,210.7,36.1,202.8,36.3 C197.7,36.4,195.2,38.5,195.2,38.5 V43 C195.2,43,197.5,40.6,200.9,40.1 C205.3,39.4,204.9,42.9,204.9,42.9 L200.6,44.3 C200.6,44.3,198.5,45.1,197.6,45.5 C194,47.2,194.3,50.5,194.3,50.5 C194.4,51.9,195.2,53.3,196.4,54 C200.4,56.3,205.1,52.8,205.1,52.8 C205.1,52.8,205.6,54.8,208.2,54.8 C209.8,54.8,211.9,54,211.9,54 V51 C210.4,51.5,210.5,49.6,210.5,49.6 Z M202,47.1 C202.7,46.7,203.4,46.5,204.9,45.9 V50.2 C204.9,50.2,201.8,52.4,200.5,50.9 C200.5,50.9,198.6,49,202,47.1 Z
            ");
            }
            /// <summary>
            /// Returns the smallest of the three geometries: a single closed figure made from two
            /// arcs.
            /// </summary>
            public static object n(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                // Both arcs have radius 4.7 and run from (152.4,50.7) up to (152.4,41.3) and back
                // again. The endpoints are 9.4 apart, exactly twice the radius, so each arc is a
                // half circle and the two close into a full circle centred at (152.4,46). Its y
                // range of 41.3 to 50.7 lies inside the band used by m.
                return global::Avalonia.Media.StreamGeometry.Parse(@"
                M152.4,50.7 A4.7,4.7 0 1,1 152.4,41.3 A4.7,4.7 0 1,1 152.4,50.7 Z
            ");
            }
            /// <summary>
            /// Returns a GenericBooleanConverter with the text Horizontal for false and Vertical
            /// for true. Both are stored as strings boxed to object, and nothing in this method
            /// turns them into another type.
            /// </summary>
            public static object o(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Avalonia.Converters.GenericBooleanConverter()
                {
                    FalseValue = ((object)("Horizontal")),
                    TrueValue = ((object)("Vertical"))
                }
                ;
            }
            /// <summary>
            /// Two color strings in eight-digit form with the alpha pair first, one for each
            /// boolean state. Like o, the values stay plain strings here, and no color or brush is
            /// built in this method.
            /// </summary>
            public static object p(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Avalonia.Converters.GenericBooleanConverter()
                {
                    FalseValue = ((object)("#ff1c1e20")),
                    TrueValue = ((object)("#ffd9629d"))
                }
                ;
            }
            /// <summary>
            /// Same converter type as p, but both strings use the six-digit form without an alpha
            /// pair. Any reading of them as colors depends on whatever consumes the converter's
            /// output, not on this code.
            /// </summary>
            public static object q(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Avalonia.Converters.GenericBooleanConverter()
                {
                    FalseValue = ((object)("#FF0000")),
                    TrueValue = ((object)("#555555"))
                }
                ;
            }
            /// <summary>
            /// Creates the converter with no properties set, so it runs on its own defaults. A new
            /// instance is built on each call.
            /// </summary>
            public static object r(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Avalonia.Converters.ColorToSolidColorBrushConverter();
            }
            /// <summary>
            /// No properties are configured, so the converter keeps its defaults, and each call
            /// yields a separate instance.
            /// </summary>
            public static object s(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Pages.Converters.TrueIfValueEqualsToParameterConverter();
            }
            /// <summary>
            /// Builds a BooleanToBrushConverter whose false brush comes from the key
            /// Surface.Primary.Brush and whose true brush comes from Surface.Active.Brush. created,
            /// trueTarget and falseTarget all hold the same reference as converter, so both
            /// assignments below land on the one object that is returned.
            /// </summary>
            public static object t(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter converter = new global::RALBENOR.Pages.Converters.BooleanToBrushConverter();
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter created = converter;
                // The converter goes to context.oux before either brush is looked up, so it has
                // already been passed on while both brush properties are still unset.
                context.oux(created);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter trueTarget = created;
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter falseTarget = created;
                // The false side is resolved first. The extension receives only the key text, and
                // the lookup happens inside ProvideValue, with context serving as the service
                // provider.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension falseResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Surface.Primary.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> falseProvider = context;
                // context.i is set to BrushForFalseProperty only for the one ProvideValue call
                // below. It is reset to null straight afterwards, so the true-side lookup does not
                // begin with the false property still in place.
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForFalseProperty);
                object falseBrush = falseResource.ProvideValue(((global::System.IServiceProvider)(falseProvider)));
                context.i = null;
                // The resolved value, still typed as object, goes with falseTarget to be.af; this
                // method does no cast on it.
                global::be.af(falseTarget, falseBrush);
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension trueResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Surface.Active.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> trueProvider = context;
                // Repeats the same steps for the true side with BrushForTrueProperty in i.
                // Swapping the two assignments to i would pair each lookup with the other
                // property.
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForTrueProperty);
                object trueBrush = trueResource.ProvideValue(((global::System.IServiceProvider)(trueProvider)));
                context.i = null;
                // be.ag receives the true brush. The false brush was already passed to be.af, so
                // both have been handed over before context.b runs.
                global::be.ag(trueTarget, trueBrush);
                // context.b is called only after both lookups have finished and i is back to null.
                // The object returned next is the same instance that was passed to oux.
                context.b();
                return converter;
            }
            /// <summary>
            /// Same construction as t, but with Control.Border.Brush for false. The true key,
            /// Surface.Active.Brush, is the one t also uses, so both converters take their true
            /// brush from the same resource key.
            /// </summary>
            public static object u(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter converter = new global::RALBENOR.Pages.Converters.BooleanToBrushConverter();
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter created = converter;
                context.oux(created);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter trueTarget = created;
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter falseTarget = created;
                // Only the key text differs from t. The order of creation, oux, false lookup, true
                // lookup and b stays the same.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension falseResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Control.Border.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> falseProvider = context;
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForFalseProperty);
                object falseBrush = falseResource.ProvideValue(((global::System.IServiceProvider)(falseProvider)));
                context.i = null;
                global::be.af(falseTarget, falseBrush);
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension trueResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Surface.Active.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> trueProvider = context;
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForTrueProperty);
                object trueBrush = trueResource.ProvideValue(((global::System.IServiceProvider)(trueProvider)));
                context.i = null;
                global::be.ag(trueTarget, trueBrush);
                context.b();
                return converter;
            }
            /// <summary>
            /// Same sequence as t and u, with Text.Bleak.Brush on the false side and
            /// Accent.Primary.Brush on the true side.
            /// </summary>
            public static object v(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter converter = new global::RALBENOR.Pages.Converters.BooleanToBrushConverter();
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter created = converter;
                context.oux(created);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter trueTarget = created;
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter falseTarget = created;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension falseResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Text.Bleak.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> falseProvider = context;
                // As in the other brush factories, i carries the false property only around this
                // one lookup and is cleared before the true lookup starts.
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForFalseProperty);
                object falseBrush = falseResource.ProvideValue(((global::System.IServiceProvider)(falseProvider)));
                context.i = null;
                global::be.af(falseTarget, falseBrush);
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension trueResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Accent.Primary.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> trueProvider = context;
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForTrueProperty);
                object trueBrush = trueResource.ProvideValue(((global::System.IServiceProvider)(trueProvider)));
                context.i = null;
                global::be.ag(trueTarget, trueBrush);
                context.b();
                return converter;
            }
            /// <summary>
            /// Same sequence again, with State.Error.Brush bound to the false side and
            /// Text.Secondary.Brush bound to the true side, exactly as written below.
            /// </summary>
            public static object w(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter converter = new global::RALBENOR.Pages.Converters.BooleanToBrushConverter();
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter created = converter;
                context.oux(created);
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter trueTarget = created;
                global::RALBENOR.Pages.Converters.BooleanToBrushConverter falseTarget = created;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension falseResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("State.Error.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> falseProvider = context;
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForFalseProperty);
                object falseBrush = falseResource.ProvideValue(((global::System.IServiceProvider)(falseProvider)));
                context.i = null;
                global::be.af(falseTarget, falseBrush);
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension trueResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(((object)("Text.Secondary.Brush")));
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> trueProvider = context;
                context.i = (global::RALBENOR.Pages.Converters.BooleanToBrushConverter.BrushForTrueProperty);
                object trueBrush = trueResource.ProvideValue(((global::System.IServiceProvider)(trueProvider)));
                context.i = null;
                // The true brush goes to be.ag last, so after this line the converter has been
                // handed both values and context.b can run.
                global::be.ag(trueTarget, trueBrush);
                context.b();
                return converter;
            }
            /// <summary>
            /// ValueForFalse is 0.3 and ValueForTrue is 1. y differs only in using 0.45 for false.
            /// </summary>
            public static object x(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Pages.Converters.BooleanToDoubleConverter()
                {
                    // 0.3 is a double literal and 1 is an int that C# widens to double on
                    // assignment, so both properties receive doubles.
                    ValueForFalse = 0.3,
                    ValueForTrue = 1
                }
                ;
            }
            /// <summary>
            /// Same converter type as x with a higher false value: 0.45 against x's 0.3, while true
            /// stays at 1 in both.
            /// </summary>
            public static object y(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Pages.Converters.BooleanToDoubleConverter()
                {
                    ValueForFalse = 0.45,
                    ValueForTrue = 1
                }
                ;
            }
            /// <summary>
            /// Uses the standard cursor types Hand for true and Arrow for false. These are enum
            /// values from Avalonia.Input, not Cursor objects.
            /// </summary>
            public static object z(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Pages.Converters.BooleanToCursorConverter()
                {
                    // Object initializer assignments run in written order, so CursorForTrue is set
                    // before CursorForFalse. The two settings are independent of each other.
                    CursorForTrue = global::Avalonia.Input.StandardCursorType.Hand,
                    CursorForFalse = global::Avalonia.Input.StandardCursorType.Arrow
                }
                ;
            }
            /// <summary>
            /// No properties are set, so the converter uses its defaults, and a new instance is
            /// returned on each call.
            /// </summary>
            public static object aa(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Pages.Converters.EnumToBoolConverter();
            }
            /// <summary>
            /// Like aa, this is an unconfigured converter created fresh on each call.
            /// </summary>
            public static object ab(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Pages.Converters.IsEmptyConverter();
            }
            /// <summary>
            /// Both Thickness values list left, top, right and bottom: 0 on every edge for
            /// Thickness and 1 on every edge for ThicknessForSelected, so the two cases differ by
            /// exactly one unit per edge.
            /// </summary>
            public static object ac(global::System.IServiceProvider serviceProvider)
            {
                global::bf.a<global::Avalonia.Controls.ResourceDictionary> context = b(serviceProvider);
                return new global::RALBENOR.Pages.Converters.UniverseChannelIsSelectedToBorderThicknessConverter()
                {
                    Thickness = new global::Avalonia.Thickness(0, 0, 0, 0),
                    ThicknessForSelected = new global::Avalonia.Thickness(1, 1, 1, 1)
                }
                ;
            }
        }
        /// <summary>
        /// Implements the XAML runtime's namespace-info interface by returning a table that maps
        /// each XML prefix to the CLR namespace and assembly pairs it covers.
        /// </summary>
        internal class bg : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Stays null until the first read of XmlNamespaces, then holds the dictionary from
            /// CreateNamespaces. The field belongs to each instance, so a second bg would build its
            /// own copy.
            /// </summary>
            private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> cachedNamespaces;
            /// <summary>
            /// Set by the static constructor to a new bg. Because the field is static, every reader
            /// of paa shares that instance and its cached table.
            /// </summary>
            public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider paa;
            /// <summary>
            /// Pairs one CLR namespace with one assembly name. The same namespace text can be
            /// paired with several assemblies, and each pair becomes a separate entry.
            /// </summary>
            private static global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo CreateInfo(string clrNamespace, string assemblyName)
            {
                return new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo()
                {
                    ClrNamespace = clrNamespace,
                    ClrAssemblyName = assemblyName
                }
                ;
            }
            /// <summary>
            /// Builds a new dictionary on every call. The caching lives in XmlNamespaces, which
            /// calls this method only while cachedNamespaces is null.
            /// </summary>
            private static global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> CreateNamespaces()
            {
                // The capacity of 7 matches the seven prefixes added below: the empty key, x,
                // converters, ralbenor, emucontrols, emuconverters and sys. Adding a prefix without
                // raising it only costs a resize. Adding a key twice makes Dictionary.Add throw
                // ArgumentException, so each prefix must appear exactly once.
                global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> namespaces = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>>(7);
                // The empty-string key carries 55 pairs. Avalonia.Controls appears six times, once
                // each with Avalonia.Base, Avalonia.Controls.ColorPicker,
                // Avalonia.Controls.DataGrid, Avalonia.Controls, Avalonia.Controls.ItemsRepeater
                // and Avalonia.Diagnostics, so one prefix can reach types spread across many
                // assemblies.
                namespaces.Add("", ((global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>)(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateInfo("Avalonia", "Avalonia.Base"),
                    CreateInfo("Avalonia.Animation", "Avalonia.Base"),
                    CreateInfo("Avalonia.Animation.Easings", "Avalonia.Base"),
                    CreateInfo("Avalonia.Controls", "Avalonia.Base"),
                    CreateInfo("Avalonia.Data", "Avalonia.Base"),
                    CreateInfo("Avalonia.Data.Converters", "Avalonia.Base"),
                    CreateInfo("Avalonia.Input", "Avalonia.Base"),
                    CreateInfo("Avalonia.Input.GestureRecognizers", "Avalonia.Base"),
                    CreateInfo("Avalonia.Input.TextInput", "Avalonia.Base"),
                    CreateInfo("Avalonia.Layout", "Avalonia.Base"),
                    CreateInfo("Avalonia.LogicalTree", "Avalonia.Base"),
                    CreateInfo("Avalonia.Media", "Avalonia.Base"),
                    CreateInfo("Avalonia.Media.Imaging", "Avalonia.Base"),
                    CreateInfo("Avalonia.Media.Transformation", "Avalonia.Base"),
                    CreateInfo("Avalonia.Styling", "Avalonia.Base"),
                    CreateInfo("Avalonia.Controls", "Avalonia.Controls.ColorPicker"),
                    CreateInfo("Avalonia.Controls.Collections", "Avalonia.Controls.ColorPicker"),
                    CreateInfo("Avalonia.Controls.Primitives", "Avalonia.Controls.ColorPicker"),
                    CreateInfo("Avalonia.Controls", "Avalonia.Controls.DataGrid"),
                    CreateInfo("Avalonia.Controls.Collections", "Avalonia.Controls.DataGrid"),
                    CreateInfo("Avalonia.Controls.Primitives", "Avalonia.Controls.DataGrid"),
                    CreateInfo("Avalonia", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Automation", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Embedding", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Presenters", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Primitives", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Shapes", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Templates", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Notifications", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Chrome", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls.Documents", "Avalonia.Controls"),
                    CreateInfo("Avalonia.Controls", "Avalonia.Controls.ItemsRepeater"),
                    CreateInfo("Avalonia.Layout", "Avalonia.Controls.ItemsRepeater"),
                    CreateInfo("Avalonia.Controls", "Avalonia.Diagnostics"),
                    CreateInfo("Avalonia.Controls.Collections", "Avalonia.Diagnostics"),
                    CreateInfo("Avalonia.Controls.Primitives", "Avalonia.Diagnostics"),
                    CreateInfo("Avalonia.Data", "Avalonia.Markup"),
                    CreateInfo("Avalonia.Markup.Data", "Avalonia.Markup"),
                    CreateInfo("Avalonia.Markup.Xaml.MarkupExtensions", "Avalonia.Markup.Xaml"),
                    CreateInfo("Avalonia.Markup.Xaml.Styling", "Avalonia.Markup.Xaml"),
                    CreateInfo("Avalonia.Markup.Xaml.Templates", "Avalonia.Markup.Xaml"),
                    CreateInfo("Avalonia.Themes.Simple", "Avalonia.Themes.Simple"),
                    CreateInfo("Avalonia.Svg.Skia", "Svg.Controls.Skia.Avalonia"),
                    CreateInfo("Avalonia.Xaml.Interactions.Custom", "Xaml.Behaviors.Interactions.Custom"),
                    CreateInfo("Avalonia.Xaml.Interactions.Custom.Converters", "Xaml.Behaviors.Interactions.Custom"),
                    CreateInfo("Avalonia.Xaml.Interactions", "Xaml.Behaviors.Interactions"),
                    CreateInfo("Avalonia.Xaml.Interactions.Core", "Xaml.Behaviors.Interactions"),
                    CreateInfo("Avalonia.Xaml.Interactions.FileSystem", "Xaml.Behaviors.Interactions"),
                    CreateInfo("Avalonia.Xaml.Interactions.Network", "Xaml.Behaviors.Interactions"),
                    CreateInfo("Avalonia.Xaml.Interactions.DragAndDrop", "Xaml.Behaviors.Interactions.DragAndDrop"),
                    CreateInfo("Avalonia.Xaml.Interactions.Draggable", "Xaml.Behaviors.Interactions.Draggable"),
                    CreateInfo("Avalonia.Xaml.Interactions.Events", "Xaml.Behaviors.Interactions.Events"),
                    CreateInfo("Avalonia.Xaml.Interactions.Responsive", "Xaml.Behaviors.Interactions.Responsive"),
                    CreateInfo("Avalonia.Xaml.Interactivity", "Xaml.Behaviors.Interactivity")
                }
                )));
                // The x prefix maps to an empty array, so a lookup on x finds the key but gets
                // zero pairs. Removing this entry would make the key absent instead of empty.
                namespaces.Add("x", ((global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>)(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[0]
                )));
                // The converters prefix points at the converter namespace in the RALBENOR.Avalonia
                // assembly. The emuconverters prefix below points at RALBENOR.Pages.Converters in the
                // RALBENOR assembly. These are two separate homes, so a converter must be referenced
                // through the prefix of the assembly that defines it.
                namespaces.Add("converters", ((global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>)(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateInfo("RALBENOR.Avalonia.Converters", "RALBENOR.Avalonia")
                }
                )));
                // ralbenor and emucontrols both point into the RALBENOR.Avalonia assembly, at its
                // root namespace and at RALBENOR.Avalonia.Views.Controls. Each prefix names
                // exactly one namespace.
                namespaces.Add("ralbenor", ((global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>)(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateInfo("RALBENOR.Avalonia", "RALBENOR.Avalonia")
                }
                )));
                namespaces.Add("emucontrols", ((global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>)(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateInfo("RALBENOR.Avalonia.Views.Controls", "RALBENOR.Avalonia")
                }
                )));
                // The only prefix that points at the RALBENOR assembly itself. The Pages
                // converters built in bf, such as BooleanToBrushConverter, come from this
                // namespace.
                namespaces.Add("emuconverters", ((global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>)(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateInfo("RALBENOR.Pages.Converters", "RALBENOR")
                }
                )));
                // sys maps to the System namespace in the netstandard assembly, with a single
                // pair.
                namespaces.Add("sys", ((global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>)(new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateInfo("System", "netstandard")
                }
                )));
                // The Dictionary is returned as IReadOnlyDictionary, so callers get read access
                // through this property type.
                return namespaces;
            }
            /// <summary>
            /// Lazy getter: the first read builds the table, and later reads return the same
            /// dictionary object.
            /// </summary>
            public virtual global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
            {
                get
                {
                    // Once set, this class never resets cachedNamespaces, so later reads skip
                    // CreateNamespaces and reuse the stored table.
                    if ((cachedNamespaces == (null)))
                    {
                        cachedNamespaces = CreateNamespaces();
                    }
                    return cachedNamespaces;
                }
            }
            /// <summary>
            /// The runtime runs the static constructor once, before the first access to bg's static
            /// members, so paa already holds an instance when it is first read.
            /// </summary>
            static bg()
            {
                paa = (new global::CompiledAvaloniaXaml.gjp.bg());
            }
        }
    }
}
