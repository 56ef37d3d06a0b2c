/*
 * Supplies numbered factory methods, CreateBrush108 through CreateBrush221, inside App's nested
 * private partial BrushFactories class. Each one takes an IServiceProvider, passes a single 32-bit
 * hexadecimal literal to Solid, and returns Solid's result typed as object. None of them reads a
 * field or calls another CreateBrush method. Many literals repeat across methods, but every method
 * keeps its own copy, so editing one entry never changes another that happens to hold the same
 * value.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace FenveTix;

public partial class App : Application
{
    private partial class BrushFactories
    {
        public static object CreateBrush108(IServiceProvider serviceProvider) => Solid(0xFFA39C8E);
        /// <summary>
        /// Returns the same literal as CreateBrush115. The two are separate methods, so a change to
        /// one leaves the other as it is.
        /// </summary>
        public static object CreateBrush109(IServiceProvider serviceProvider) => Solid(0xFF0A6FA8);
        public static object CreateBrush110(IServiceProvider serviceProvider) => Solid(0xFF0A72B0);
        public static object CreateBrush111(IServiceProvider serviceProvider) => Solid(0xFF6F42C1);
        public static object CreateBrush112(IServiceProvider serviceProvider) => Solid(0xFF8A6A12);
        /// <summary>
        /// 0xFF1F7A45 shares its lower three bytes with CreateBrush116's 0x241F7A45. The two differ
        /// only in the leading byte.
        /// </summary>
        public static object CreateBrush113(IServiceProvider serviceProvider) => Solid(0xFF1F7A45);
        public static object CreateBrush114(IServiceProvider serviceProvider) => Solid(0xFFB03A78);
        public static object CreateBrush115(IServiceProvider serviceProvider) => Solid(0xFF0A6FA8);
        /// <summary>
        /// The leading byte is 0x24 rather than the 0xFF seen on most entries. The lower three
        /// bytes, 1F7A45, match CreateBrush113.
        /// </summary>
        public static object CreateBrush116(IServiceProvider serviceProvider) => Solid(0x241F7A45);
        public static object CreateBrush117(IServiceProvider serviceProvider) => Solid(0x24A5342A);
        /// <summary>
        /// The lower three bytes, 0A6FA8, match CreateBrush109 and CreateBrush115, with 0x1A as the
        /// leading byte.
        /// </summary>
        public static object CreateBrush118(IServiceProvider serviceProvider) => Solid(0x1A0A6FA8);
        /// <summary>
        /// Starts a run of nine methods, 119 to 127, that lines up position by position with 178 to
        /// 186. Eight of the nine pairs return identical literals.
        /// </summary>
        public static object CreateBrush119(IServiceProvider serviceProvider) => Solid(0xFF4A565E);
        public static object CreateBrush120(IServiceProvider serviceProvider) => Solid(0xFF32D74B);
        public static object CreateBrush121(IServiceProvider serviceProvider) => Solid(0xFFC9D6DE);
        public static object CreateBrush122(IServiceProvider serviceProvider) => Solid(0xFF7D8B95);
        /// <summary>
        /// This is the one slot where the two nine-method runs differ: 0xFF5FA8D8 here against
        /// 0xFF58A6FF in CreateBrush182.
        /// </summary>
        public static object CreateBrush123(IServiceProvider serviceProvider) => Solid(0xFF5FA8D8);
        public static object CreateBrush124(IServiceProvider serviceProvider) => Solid(0xFF32D74B);
        public static object CreateBrush125(IServiceProvider serviceProvider) => Solid(0xFFD99642);
        public static object CreateBrush126(IServiceProvider serviceProvider) => Solid(0xFFDC6B5D);
        public static object CreateBrush127(IServiceProvider serviceProvider) => Solid(0xFF3B9CF0);
        public static object CreateBrush128(IServiceProvider serviceProvider) => Solid(0xFF141413);
        public static object CreateBrush129(IServiceProvider serviceProvider) => Solid(0xFF0F0F0E);
        /// <summary>
        /// 0xFF1F1E1A is returned by five methods in this stretch: CreateBrush130, 132, 133, 135
        /// and 136. Each keeps its own copy of the literal.
        /// </summary>
        public static object CreateBrush130(IServiceProvider serviceProvider) => Solid(0xFF1F1E1A);
        public static object CreateBrush131(IServiceProvider serviceProvider) => Solid(0xFF0F0F0E);
        public static object CreateBrush132(IServiceProvider serviceProvider) => Solid(0xFF1F1E1A);
        public static object CreateBrush133(IServiceProvider serviceProvider) => Solid(0xFF1F1E1A);
        public static object CreateBrush134(IServiceProvider serviceProvider) => Solid(0xFF1A1917);
        public static object CreateBrush135(IServiceProvider serviceProvider) => Solid(0xFF1F1E1A);
        public static object CreateBrush136(IServiceProvider serviceProvider) => Solid(0xFF1F1E1A);
        /// <summary>
        /// The lower three bytes FAF9F5 of 0xFFFAF9F5 are reused by CreateBrush140, 141, 142, 143,
        /// 144 and 147. Those differ from this entry only in the leading byte, which is 0x26, 0x08,
        /// 0x4D, 0x4D, 0x1F and 0x66 respectively.
        /// </summary>
        public static object CreateBrush137(IServiceProvider serviceProvider) => Solid(0xFFFAF9F5);
        public static object CreateBrush138(IServiceProvider serviceProvider) => Solid(0xFFB0AEA5);
        public static object CreateBrush139(IServiceProvider serviceProvider) => Solid(0xFF86847C);
        public static object CreateBrush140(IServiceProvider serviceProvider) => Solid(0x26FAF9F5);
        public static object CreateBrush141(IServiceProvider serviceProvider) => Solid(0x08FAF9F5);
        /// <summary>
        /// CreateBrush142 and CreateBrush143 return the identical value 0x4DFAF9F5.
        /// </summary>
        public static object CreateBrush142(IServiceProvider serviceProvider) => Solid(0x4DFAF9F5);
        public static object CreateBrush143(IServiceProvider serviceProvider) => Solid(0x4DFAF9F5);
        public static object CreateBrush144(IServiceProvider serviceProvider) => Solid(0x1FFAF9F5);
        public static object CreateBrush145(IServiceProvider serviceProvider) => Solid(0xFF2A2925);
        public static object CreateBrush146(IServiceProvider serviceProvider) => Solid(0xFF2E8FC4);
        public static object CreateBrush147(IServiceProvider serviceProvider) => Solid(0x66FAF9F5);
        public static object CreateBrush148(IServiceProvider serviceProvider) => Solid(0xFF1B4053);
        public static object CreateBrush149(IServiceProvider serviceProvider) => Solid(0xFF262520);
        /// <summary>
        /// 0xFF5DCAA5 appears again in CreateBrush161 and CreateBrush172. Its lower three bytes
        /// also reappear under leading byte 0x1F in CreateBrush175.
        /// </summary>
        public static object CreateBrush150(IServiceProvider serviceProvider) => Solid(0xFF5DCAA5);
        public static object CreateBrush151(IServiceProvider serviceProvider) => Solid(0xFF0F2E26);
        public static object CreateBrush152(IServiceProvider serviceProvider) => Solid(0xFF2F8F72);
        public static object CreateBrush153(IServiceProvider serviceProvider) => Solid(0xFF2F8F72);
        /// <summary>
        /// CreateBrush154 to 157 alternate between two literals: 0xFF412402 in 154 and 156, and
        /// 0xFFBA7517 in 155 and 157.
        /// </summary>
        public static object CreateBrush154(IServiceProvider serviceProvider) => Solid(0xFF412402);
        public static object CreateBrush155(IServiceProvider serviceProvider) => Solid(0xFFBA7517);
        public static object CreateBrush156(IServiceProvider serviceProvider) => Solid(0xFF412402);
        public static object CreateBrush157(IServiceProvider serviceProvider) => Solid(0xFFBA7517);
        public static object CreateBrush158(IServiceProvider serviceProvider) => Solid(0xFFFAC775);
        /// <summary>
        /// 0xFFF28500 is repeated in CreateBrush219.
        /// </summary>
        public static object CreateBrush159(IServiceProvider serviceProvider) => Solid(0xFFF28500);
        public static object CreateBrush160(IServiceProvider serviceProvider) => Solid(0xFFD97757);
        public static object CreateBrush161(IServiceProvider serviceProvider) => Solid(0xFF5DCAA5);
        /// <summary>
        /// 0xFFE0B955 is also returned by CreateBrush171 and by CreateBrush221, the last method in
        /// the class.
        /// </summary>
        public static object CreateBrush162(IServiceProvider serviceProvider) => Solid(0xFFE0B955);
        /// <summary>
        /// 0xFF6CB6E0 recurs in CreateBrush168 and CreateBrush174, and with leading byte 0x14 in
        /// CreateBrush177.
        /// </summary>
        public static object CreateBrush163(IServiceProvider serviceProvider) => Solid(0xFF6CB6E0);
        /// <summary>
        /// The lower bytes D9826F reappear with leading byte 0x1F in CreateBrush176.
        /// </summary>
        public static object CreateBrush164(IServiceProvider serviceProvider) => Solid(0xFFD9826F);
        public static object CreateBrush165(IServiceProvider serviceProvider) => Solid(0xFFE8773A);
        public static object CreateBrush166(IServiceProvider serviceProvider) => Solid(0xFFA99AF2);
        public static object CreateBrush167(IServiceProvider serviceProvider) => Solid(0xFF6B6A64);
        public static object CreateBrush168(IServiceProvider serviceProvider) => Solid(0xFF6CB6E0);
        /// <summary>
        /// Same literal as CreateBrush146.
        /// </summary>
        public static object CreateBrush169(IServiceProvider serviceProvider) => Solid(0xFF2E8FC4);
        public static object CreateBrush170(IServiceProvider serviceProvider) => Solid(0xFFA99AF2);
        public static object CreateBrush171(IServiceProvider serviceProvider) => Solid(0xFFE0B955);
        public static object CreateBrush172(IServiceProvider serviceProvider) => Solid(0xFF5DCAA5);
        public static object CreateBrush173(IServiceProvider serviceProvider) => Solid(0xFFE879A6);
        public static object CreateBrush174(IServiceProvider serviceProvider) => Solid(0xFF6CB6E0);
        /// <summary>
        /// This method and the next two return 0x1F5DCAA5, 0x1FD9826F and 0x146CB6E0. They reuse
        /// the lower three bytes of CreateBrush150, CreateBrush164 and CreateBrush163 respectively,
        /// changing only the leading byte.
        /// </summary>
        public static object CreateBrush175(IServiceProvider serviceProvider) => Solid(0x1F5DCAA5);
        public static object CreateBrush176(IServiceProvider serviceProvider) => Solid(0x1FD9826F);
        public static object CreateBrush177(IServiceProvider serviceProvider) => Solid(0x146CB6E0);
        /// <summary>
        /// Opens the nine-method run that mirrors 119 to 127. Editing only one side of a matching
        /// pair makes the two runs diverge.
        /// </summary>
        public static object CreateBrush178(IServiceProvider serviceProvider) => Solid(0xFF4A565E);
        public static object CreateBrush179(IServiceProvider serviceProvider) => Solid(0xFF32D74B);
        public static object CreateBrush180(IServiceProvider serviceProvider) => Solid(0xFFC9D6DE);
        public static object CreateBrush181(IServiceProvider serviceProvider) => Solid(0xFF7D8B95);
        /// <summary>
        /// This is the single entry of the run that differs from its counterpart, CreateBrush123.
        /// </summary>
        public static object CreateBrush182(IServiceProvider serviceProvider) => Solid(0xFF58A6FF);
        public static object CreateBrush183(IServiceProvider serviceProvider) => Solid(0xFF32D74B);
        public static object CreateBrush184(IServiceProvider serviceProvider) => Solid(0xFFD99642);
        public static object CreateBrush185(IServiceProvider serviceProvider) => Solid(0xFFDC6B5D);
        public static object CreateBrush186(IServiceProvider serviceProvider) => Solid(0xFF3B9CF0);
        /// <summary>
        /// CreateBrush187 through 192 each return a distinct literal, and none of these six values
        /// appears anywhere else in this class.
        /// </summary>
        public static object CreateBrush187(IServiceProvider serviceProvider) => Solid(0xFF13171F);
        public static object CreateBrush188(IServiceProvider serviceProvider) => Solid(0xFF0E1219);
        public static object CreateBrush189(IServiceProvider serviceProvider) => Solid(0xFF171D26);
        public static object CreateBrush190(IServiceProvider serviceProvider) => Solid(0xFF10151C);
        public static object CreateBrush191(IServiceProvider serviceProvider) => Solid(0xFF161E2A);
        public static object CreateBrush192(IServiceProvider serviceProvider) => Solid(0xFF1F2732);
        /// <summary>
        /// CreateBrush193, 194 and 195 all return 0xFF1C242B.
        /// </summary>
        public static object CreateBrush193(IServiceProvider serviceProvider) => Solid(0xFF1C242B);
        public static object CreateBrush194(IServiceProvider serviceProvider) => Solid(0xFF1C242B);
        public static object CreateBrush195(IServiceProvider serviceProvider) => Solid(0xFF1C242B);
        public static object CreateBrush196(IServiceProvider serviceProvider) => Solid(0xFFE0E3E7);
        public static object CreateBrush197(IServiceProvider serviceProvider) => Solid(0xFFA9B0BD);
        /// <summary>
        /// 0xFF2C3644 is shared by CreateBrush198, 200 and 201, and 202 and 203 share 0xFF2A3341.
        /// Between them, 199 holds 0xFF1F272F.
        /// </summary>
        public static object CreateBrush198(IServiceProvider serviceProvider) => Solid(0xFF2C3644);
        public static object CreateBrush199(IServiceProvider serviceProvider) => Solid(0xFF1F272F);
        public static object CreateBrush200(IServiceProvider serviceProvider) => Solid(0xFF2C3644);
        public static object CreateBrush201(IServiceProvider serviceProvider) => Solid(0xFF2C3644);
        public static object CreateBrush202(IServiceProvider serviceProvider) => Solid(0xFF2A3341);
        public static object CreateBrush203(IServiceProvider serviceProvider) => Solid(0xFF2A3341);
        public static object CreateBrush204(IServiceProvider serviceProvider) => Solid(0xFF01AAFF);
        public static object CreateBrush205(IServiceProvider serviceProvider) => Solid(0xFF1E5B85);
        public static object CreateBrush206(IServiceProvider serviceProvider) => Solid(0xFF14374E);
        public static object CreateBrush207(IServiceProvider serviceProvider) => Solid(0xFF5B6A74);
        public static object CreateBrush208(IServiceProvider serviceProvider) => Solid(0xFF18232A);
        /// <summary>
        /// 0xFF2DB56A is returned again by CreateBrush220.
        /// </summary>
        public static object CreateBrush209(IServiceProvider serviceProvider) => Solid(0xFF2DB56A);
        public static object CreateBrush210(IServiceProvider serviceProvider) => Solid(0xFF10301A);
        public static object CreateBrush211(IServiceProvider serviceProvider) => Solid(0xFF228B22);
        public static object CreateBrush212(IServiceProvider serviceProvider) => Solid(0xFF06B025);
        public static object CreateBrush213(IServiceProvider serviceProvider) => Solid(0xFF33200C);
        public static object CreateBrush214(IServiceProvider serviceProvider) => Solid(0xFF8F4B0A);
        public static object CreateBrush215(IServiceProvider serviceProvider) => Solid(0xFFF57C00);
        public static object CreateBrush216(IServiceProvider serviceProvider) => Solid(0xFF3A2F1D);
        public static object CreateBrush217(IServiceProvider serviceProvider) => Solid(0xFFB0782F);
        public static object CreateBrush218(IServiceProvider serviceProvider) => Solid(0xFFF0C878);
        /// <summary>
        /// Repeats CreateBrush159's 0xFFF28500.
        /// </summary>
        public static object CreateBrush219(IServiceProvider serviceProvider) => Solid(0xFFF28500);
        public static object CreateBrush220(IServiceProvider serviceProvider) => Solid(0xFF2DB56A);
        /// <summary>
        /// This is the last numbered factory. Its 0xFFE0B955 matches CreateBrush162 and
        /// CreateBrush171.
        /// </summary>
        public static object CreateBrush221(IServiceProvider serviceProvider) => Solid(0xFFE0B955);
    }
}
