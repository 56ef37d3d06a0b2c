/*
 * Static factories nested in App that each build and return a new SolidColorBrush or FontFamily,
 * typed as object and taking an IServiceProvider. The colour factories ignore the provider and
 * only turn a fixed 32-bit value into a colour. The two font factories use the provider to find
 * the base URI that the font reference is resolved against. No state is shared, and each call
 * produces a separate object, so factories returning equal values still yield distinct instances.
 */
using FenveTix;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace FenveTix
{
    public partial class App : Application
    {
        private partial class BrushFactories
        {
            /// <summary>
            /// Color.FromUInt32 reads the value as 0xAARRGGBB. Here alpha FF makes the brush fully
            /// opaque, with red 5C, green C2 and blue D6. The same layout applies to every colour
            /// factory below.
            /// </summary>
            public static object CreateBrushFF5CC2D6(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF5CC2D6u) };
            }

            public static object CreateBrushFFDC6B5D(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFDC6B5Du) };
            }

            public static object CreateBrushFFF57C00(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFF57C00u) };
            }

            public static object CreateBrushFF8B8CFF(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF8B8CFFu) };
            }

            public static object CreateBrushFF5B6574(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF5B6574u) };
            }

            /// <summary>
            /// Returns the same colour as CreateBrushFF5CC2D6, but each call builds its own brush
            /// object, so changing one brush's Color does not affect the others.
            /// </summary>
            public static object CreateBrushFF5CC2D6Second(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF5CC2D6u) };
            }

            public static object CreateBrushFF01AAFF(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF01AAFFu) };
            }

            public static object CreateBrushFF8B8CFFSecond(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF8B8CFFu) };
            }

            public static object CreateBrushFFE0B955(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFE0B955u) };
            }

            public static object CreateBrushFF2DB56A(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF2DB56Au) };
            }

            public static object CreateBrushFFE879A6(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFE879A6u) };
            }

            public static object CreateBrushFF5CC2D6Third(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF5CC2D6u) };
            }

            /// <summary>
            /// The top byte 1F gives alpha 31 of 255, about 12% opacity, over colour 2DB56A, so the
            /// brush shows through to whatever lies beneath it.
            /// </summary>
            public static object CreateBrush1F2DB56A(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0x1F2DB56Au) };
            }

            public static object CreateBrush1FDC6B5D(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0x1FDC6B5Du) };
            }

            /// <summary>
            /// Alpha 0x14 is 20 of 255, roughly 8% opacity, applied to the same 5CC2D6 colour used
            /// by the opaque factories above.
            /// </summary>
            public static object CreateBrush145CC2D6(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0x145CC2D6u) };
            }

            /// <summary>
            /// The base URI comes from an IUriContext if the provider supplies one. Otherwise the
            /// ?. chain yields null and the FontFamily is built without a base. In the name string,
            /// the part before '#' names the font source and the part after it names the family
            /// within that source.
            /// </summary>
            public static object CreateJetBrainsMonoFont(IServiceProvider serviceProvider)
            {
                var baseUri = (serviceProvider.GetService(typeof(IUriContext)) as IUriContext)?.BaseUri;
                return new FontFamily(baseUri, "fonts:JetBrainsMono#JetBrains Mono");
            }

            /// <summary>
            /// Takes the same arguments as CreateJetBrainsMonoFont but returns a distinct
            /// FontFamily object on each call.
            /// </summary>
            public static object CreateJetBrainsMonoFontSecond(IServiceProvider serviceProvider)
            {
                var baseUri = (serviceProvider.GetService(typeof(IUriContext)) as IUriContext)?.BaseUri;
                return new FontFamily(baseUri, "fonts:JetBrainsMono#JetBrains Mono");
            }

            /// <summary>
            /// All four bytes are FF, giving opaque white.
            /// </summary>
            public static object CreateBrushFFFFFFFF(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFFFFu) };
            }

            public static object CreateBrushFF185678(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF185678u) };
            }

            public static object CreateBrushFF1F6690(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF1F6690u) };
            }

            public static object CreateBrushFF134A68(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0xFF134A68u) };
            }

            /// <summary>
            /// This factory and the three after it share colour 7CC4EA and differ only in alpha:
            /// 0x17 is 23 (about 9%), 0x38 is 56 (about 22%), 0x29 is 41 (about 16%) and 0x66 is
            /// 102 (40%).
            /// </summary>
            public static object CreateBrush177CC4EA(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0x177CC4EAu) };
            }

            public static object CreateBrush387CC4EA(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0x387CC4EAu) };
            }

            public static object CreateBrush297CC4EA(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0x297CC4EAu) };
            }

            public static object CreateBrush667CC4EA(IServiceProvider serviceProvider)
            {
                return new SolidColorBrush { Color = Color.FromUInt32(0x667CC4EAu) };
            }
        }
    }
}
