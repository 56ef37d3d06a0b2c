/*
 * Builds solid-color brushes from packed 32-bit ARGB constants for the App class. A private helper
 * turns one unsigned value into an Avalonia Color and wraps it in a new SolidColorBrush. Each
 * numbered public method passes one fixed constant to that helper and returns the brush typed as
 * object, taking an IServiceProvider so all share one signature. Every call allocates a fresh
 * brush, so two calls never return the same instance. A small nested Place type holds a single
 * string field.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace FenveTix;

public partial class App : Application
{
    /// <summary>
    /// Nested helper type holding one public, mutable string field; it has no constructor or
    /// behavior of its own.
    /// </summary>
    private sealed class Place
    {
        /// <summary>
        /// Starts as an empty string, so a freshly created Place never has a null At until
        /// something assigns null.
        /// </summary>
        public string At = "";
    }

    private partial class BrushFactories
    {
        /// <summary>
        /// Color.FromUInt32 reads the value as 0xAARRGGBB, with alpha in the high byte. For
        /// example, 0xFF4A565E gives A=255 (opaque), R=0x4A=74, G=0x56=86, B=0x5E=94. A new brush
        /// object is created on each call, so changing one returned brush's Color never affects a
        /// brush from another call or another method.
        /// </summary>
        private static SolidColorBrush Solid(uint argb) => new SolidColorBrush { Color = Color.FromUInt32(argb) };

        /// <summary>
        /// Each factory below returns a separate brush from a hard-coded constant. Returning object
        /// rather than SolidColorBrush lets every method share one signature. Changing the color
        /// means editing the literal here; nothing else in this class computes it.
        /// </summary>
        public static object BuildSolidBrush1(IServiceProvider services) => Solid(0xFF4A565E);
        /// <summary>
        /// Fully opaque, because the high byte is 0xFF. The same ARGB literal also appears in
        /// BuildSolidBrush6, but the two methods are independent: editing one literal leaves the
        /// other unchanged.
        /// </summary>
        public static object BuildSolidBrush2(IServiceProvider services) => Solid(0xFF32D74B);
        public static object BuildSolidBrush3(IServiceProvider services) => Solid(0xFFC9D6DE);
        public static object BuildSolidBrush4(IServiceProvider services) => Solid(0xFF7D8B95);
        /// <summary>
        /// Shares its constant with BuildSolidBrush15 and BuildSolidBrush51. Each method still
        /// builds its own brush, so keeping them matched is a manual edit across all three.
        /// </summary>
        public static object BuildSolidBrush5(IServiceProvider services) => Solid(0xFF58A6FF);
        public static object BuildSolidBrush6(IServiceProvider services) => Solid(0xFF32D74B);
        public static object BuildSolidBrush7(IServiceProvider services) => Solid(0xFFD99642);
        public static object BuildSolidBrush8(IServiceProvider services) => Solid(0xFFDC6B5D);
        public static object BuildSolidBrush9(IServiceProvider services) => Solid(0xFF3B9CF0);
        public static object BuildSolidBrush10(IServiceProvider services) => Solid(0xFF1D2022);
        public static object BuildSolidBrush11(IServiceProvider services) => Solid(0xFF0E1114);
        /// <summary>
        /// Uses the same value as BuildSolidBrush40 and BuildSolidBrush42. Like every method here,
        /// it produces a distinct brush instance per call.
        /// </summary>
        public static object BuildSolidBrush12(IServiceProvider services) => Solid(0xFF33414A);
        public static object BuildSolidBrush13(IServiceProvider services) => Solid(0xFFEDF2F4);
        public static object BuildSolidBrush14(IServiceProvider services) => Solid(0xFFA9B3BA);
        public static object BuildSolidBrush15(IServiceProvider services) => Solid(0xFF58A6FF);
        public static object BuildSolidBrush16(IServiceProvider services) => Solid(0xFF5DCAA5);
        public static object BuildSolidBrush17(IServiceProvider services) => Solid(0xFF17212B);
        public static object BuildSolidBrush18(IServiceProvider services) => Solid(0xFF22282C);
        public static object BuildSolidBrush19(IServiceProvider services) => Solid(0xFF36506A);
        public static object BuildSolidBrush20(IServiceProvider services) => Solid(0xFF1E3A33);
        public static object BuildSolidBrush21(IServiceProvider services) => Solid(0xFF2F6B5B);
        public static object BuildSolidBrush22(IServiceProvider services) => Solid(0xFF38291B);
        public static object BuildSolidBrush23(IServiceProvider services) => Solid(0xFF6B4A2C);
        public static object BuildSolidBrush24(IServiceProvider services) => Solid(0xFF1A1F22);
        public static object BuildSolidBrush25(IServiceProvider services) => Solid(0xFF1D2327);
        public static object BuildSolidBrush26(IServiceProvider services) => Solid(0xFF22333F);
        public static object BuildSolidBrush27(IServiceProvider services) => Solid(0xFF2B343A);
        public static object BuildSolidBrush28(IServiceProvider services) => Solid(0xFF151B1F);
        public static object BuildSolidBrush29(IServiceProvider services) => Solid(0xFF1A2126);
        public static object BuildSolidBrush30(IServiceProvider services) => Solid(0xFF18232A);
        public static object BuildSolidBrush31(IServiceProvider services) => Solid(0xFFE06A2B);
        public static object BuildSolidBrush32(IServiceProvider services) => Solid(0xFF5B6A74);
        public static object BuildSolidBrush33(IServiceProvider services) => Solid(0xFF3A2F1D);
        public static object BuildSolidBrush34(IServiceProvider services) => Solid(0xFFB0782F);
        public static object BuildSolidBrush35(IServiceProvider services) => Solid(0xFFF0C878);
        public static object BuildSolidBrush36(IServiceProvider services) => Solid(0xFFF28500);
        /// <summary>
        /// Same constant as BuildSolidBrush96. Both are opaque and are otherwise unrelated methods.
        /// </summary>
        public static object BuildSolidBrush37(IServiceProvider services) => Solid(0xFF06B025);
        /// <summary>
        /// The only partially transparent brushes sit here and in the next two lines. Alpha byte
        /// 0x1F is 31 of 255, about 12 percent opacity. Its RGB part, 3AC35A, matches the opaque
        /// brushes 43 and 54, so it paints the same color much more faintly over what lies beneath.
        /// </summary>
        public static object BuildSolidBrush38(IServiceProvider services) => Solid(0xFF2E3A42);
        /// <summary>
        /// Alpha 0x1F, about 12 percent opacity, over RGB DC6B5D. That RGB is the same as the
        /// opaque BuildSolidBrush8 and BuildSolidBrush46.
        /// </summary>
        public static object BuildSolidBrush39(IServiceProvider services) => Solid(0xFF1E2328);
        /// <summary>
        /// Alpha byte 0x14 is 20 of 255, about 8 percent opacity, which is slightly lower than the
        /// two lines above. Its RGB, 5CC2D6, matches opaque brushes 45, 50 and 56.
        /// </summary>
        public static object BuildSolidBrush40(IServiceProvider services) => Solid(0xFF33414A);
        public static object BuildSolidBrush41(IServiceProvider services) => Solid(0xFF1E2328);
        public static object BuildSolidBrush42(IServiceProvider services) => Solid(0xFF33414A);
        public static object BuildSolidBrush43(IServiceProvider services) => Solid(0xFF3AC35A);
        public static object BuildSolidBrush44(IServiceProvider services) => Solid(0xFFE0B955);
        public static object BuildSolidBrush45(IServiceProvider services) => Solid(0xFF5CC2D6);
        public static object BuildSolidBrush46(IServiceProvider services) => Solid(0xFFDC6B5D);
        public static object BuildSolidBrush47(IServiceProvider services) => Solid(0xFFF57C00);
        public static object BuildSolidBrush48(IServiceProvider services) => Solid(0xFF8B8CFF);
        public static object BuildSolidBrush49(IServiceProvider services) => Solid(0xFF5B6A74);
        public static object BuildSolidBrush50(IServiceProvider services) => Solid(0xFF5CC2D6);
        public static object BuildSolidBrush51(IServiceProvider services) => Solid(0xFF58A6FF);
        public static object BuildSolidBrush52(IServiceProvider services) => Solid(0xFFA97CF2);
        public static object BuildSolidBrush53(IServiceProvider services) => Solid(0xFFE0B955);
        public static object BuildSolidBrush54(IServiceProvider services) => Solid(0xFF3AC35A);
        public static object BuildSolidBrush55(IServiceProvider services) => Solid(0xFFE879A6);
        public static object BuildSolidBrush56(IServiceProvider services) => Solid(0xFF5CC2D6);
        public static object BuildSolidBrush57(IServiceProvider services) => Solid(0x1F3AC35A);
        public static object BuildSolidBrush58(IServiceProvider services) => Solid(0x1FDC6B5D);
        public static object BuildSolidBrush59(IServiceProvider services) => Solid(0x145CC2D6);
        public static object BuildSolidBrush60(IServiceProvider services) => Solid(0xFFA3A099);
        /// <summary>
        /// Same constant as BuildSolidBrush65. Like the others, each returns its own brush.
        /// </summary>
        public static object BuildSolidBrush61(IServiceProvider services) => Solid(0xFF228B22);
        public static object BuildSolidBrush62(IServiceProvider services) => Solid(0xFF2B2820);
        public static object BuildSolidBrush63(IServiceProvider services) => Solid(0xFF6A6152);
        public static object BuildSolidBrush64(IServiceProvider services) => Solid(0xFF1C6F86);
        public static object BuildSolidBrush65(IServiceProvider services) => Solid(0xFF228B22);
        public static object BuildSolidBrush66(IServiceProvider services) => Solid(0xFF2F6B4F);
        public static object BuildSolidBrush67(IServiceProvider services) => Solid(0xFFA5342A);
        public static object BuildSolidBrush68(IServiceProvider services) => Solid(0xFF1B6FC0);
        public static object BuildSolidBrush69(IServiceProvider services) => Solid(0xFFF7F2E7);
        /// <summary>
        /// Same value as BuildSolidBrush88. Both are fully opaque, with alpha 0xFF.
        /// </summary>
        public static object BuildSolidBrush70(IServiceProvider services) => Solid(0xFFFFFDF8);
        public static object BuildSolidBrush71(IServiceProvider services) => Solid(0xFFB6B3AC);
        public static object BuildSolidBrush72(IServiceProvider services) => Solid(0xFF26221C);
        public static object BuildSolidBrush73(IServiceProvider services) => Solid(0xFF5F584C);
        public static object BuildSolidBrush74(IServiceProvider services) => Solid(0xFF1C6F86);
        public static object BuildSolidBrush75(IServiceProvider services) => Solid(0xFF1F7A5A);
        /// <summary>
        /// The literal 0xFFFBF7EE is repeated in methods 76, 77, 98 and 100. Changing the shade in
        /// all of those places requires editing each literal separately.
        /// </summary>
        public static object BuildSolidBrush76(IServiceProvider services) => Solid(0xFFFBF7EE);
        public static object BuildSolidBrush77(IServiceProvider services) => Solid(0xFFFBF7EE);
        public static object BuildSolidBrush78(IServiceProvider services) => Solid(0xFF93B9C4);
        public static object BuildSolidBrush79(IServiceProvider services) => Solid(0xFFC9E2D3);
        public static object BuildSolidBrush80(IServiceProvider services) => Solid(0xFF6EA78C);
        public static object BuildSolidBrush81(IServiceProvider services) => Solid(0xFFF2DDC9);
        public static object BuildSolidBrush82(IServiceProvider services) => Solid(0xFFC99B74);
        public static object BuildSolidBrush83(IServiceProvider services) => Solid(0xFFF4EEE1);
        public static object BuildSolidBrush84(IServiceProvider services) => Solid(0xFFEAE5D9);
        public static object BuildSolidBrush85(IServiceProvider services) => Solid(0xFFC6DFE8);
        public static object BuildSolidBrush86(IServiceProvider services) => Solid(0xFFC2BFB7);
        public static object BuildSolidBrush87(IServiceProvider services) => Solid(0xFFFDFAF3);
        public static object BuildSolidBrush88(IServiceProvider services) => Solid(0xFFFFFDF8);
        public static object BuildSolidBrush89(IServiceProvider services) => Solid(0xFFF0E9D9);
        public static object BuildSolidBrush90(IServiceProvider services) => Solid(0xFFB34700);
        public static object BuildSolidBrush91(IServiceProvider services) => Solid(0xFF867D6C);
        public static object BuildSolidBrush92(IServiceProvider services) => Solid(0xFFF3E2C2);
        public static object BuildSolidBrush93(IServiceProvider services) => Solid(0xFFC08A3E);
        public static object BuildSolidBrush94(IServiceProvider services) => Solid(0xFF8A5A12);
        public static object BuildSolidBrush95(IServiceProvider services) => Solid(0xFFE07A00);
        public static object BuildSolidBrush96(IServiceProvider services) => Solid(0xFF06B025);
        public static object BuildSolidBrush97(IServiceProvider services) => Solid(0xFFD6D1C6);
        public static object BuildSolidBrush98(IServiceProvider services) => Solid(0xFFFBF7EE);
        /// <summary>
        /// Shares 0xFFB6B3AC with BuildSolidBrush71 and BuildSolidBrush101.
        /// </summary>
        public static object BuildSolidBrush99(IServiceProvider services) => Solid(0xFFB6B3AC);
        public static object BuildSolidBrush100(IServiceProvider services) => Solid(0xFFFBF7EE);
        public static object BuildSolidBrush101(IServiceProvider services) => Solid(0xFFB6B3AC);
        public static object BuildSolidBrush102(IServiceProvider services) => Solid(0xFF1F7A45);
        public static object BuildSolidBrush103(IServiceProvider services) => Solid(0xFF8A6A12);
        public static object BuildSolidBrush104(IServiceProvider services) => Solid(0xFF0A6FA8);
        /// <summary>
        /// Same constant as BuildSolidBrush67.
        /// </summary>
        public static object BuildSolidBrush105(IServiceProvider services) => Solid(0xFFA5342A);
        public static object BuildSolidBrush106(IServiceProvider services) => Solid(0xFFB5561F);
        /// <summary>
        /// Last factory in the numbered series. Like the rest, it is fully opaque and independent
        /// of the shared helper's callers except through Solid.
        /// </summary>
        public static object BuildSolidBrush107(IServiceProvider services) => Solid(0xFF4F52C7);
    }
}
