/*
 * Routes calls from managed code into culture-specific native setup libraries, each wrapped by a
 * class whose static extern methods declare the same set of exported entry points. SerupIhm keeps
 * one shared array of module instances and picks one by comparing a CultureInfo with each module's
 * Culture string. It then finds a public method on that module's type by name through reflection
 * and invokes it with the caller's arguments. Because the lookup is by string, the requested name
 * and argument types must match a method declared on the chosen class exactly.
 * RegisterFirCallbacks follows the same path but discards every failure, while Invoke lets
 * exceptions reach its caller.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace JalvaRel.Configuration.Plugins
{
    /// <summary>
    /// Contract the module selector relies on: implementations expose their native entry points as
    /// public static methods so that reflection can find them by name, and they report which
    /// culture they serve.
    /// </summary>
    internal interface IIhmSetupModule
    {
        /// <summary>
        /// Compared by exact string equality, first with CultureInfo.Name and then with
        /// TwoLetterISOLanguageName. A module returning "ru" therefore matches the neutral culture
        /// "ru" in the first step and "ru-RU" in the second.
        /// </summary>
        string Culture { get; }
        /// <summary>
        /// When true, GetDll falls back to this module if no culture string matches.
        /// </summary>
        bool IsInvariant { get; }
    }

    /// <summary>
    /// Binds every entry point to SetupRu.dll. A static extern is resolved on its first call, so
    /// the library is loaded only then, and a missing file or export surfaces at that moment as
    /// DllNotFoundException or EntryPointNotFoundException.
    /// </summary>
    internal class DLLRu : IIhmSetupModule
    {
        #region Common
        /// <summary>
        /// The Show entry points take the configuration as a byte array and return an int, which
        /// Invoke hands back to its caller boxed.
        /// </summary>
        [DllImport("SetupRu.dll", EntryPoint = "ShowBDMCB", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBDMCB(byte[] THandle);

        /// <summary>
        /// The native side receives a function pointer made from this delegate. The caller must
        /// keep the delegate instance referenced for as long as the library may call it, because
        /// the pointer alone does not stop the garbage collector from reclaiming the delegate.
        /// </summary>
        [DllImport("SetupRu.dll", EntryPoint = "RegisterFIRCallbacks", CallingConvention = CallingConvention.StdCall)]
        public static extern void RegisterFIRCallbacks(FirFilterTapCallback tapCallback);

        [DllImport("SetupRu.dll", EntryPoint = "SetDeviceId", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetDeviceId(byte[] data);

        [DllImport("SetupRu.dll", EntryPoint = "ShowTDMS", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTDMS(byte[] THandle);

        [DllImport("SetupRu.dll", EntryPoint = "ShowLTC2", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowLTC2(byte[] THandle);

        [DllImport("SetupRu.dll", EntryPoint = "ShowDiLin", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowDiLin(byte[] THandle);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM9", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM9(byte[] THandle);

        [DllImport("SetupRu.dll", EntryPoint = "ShowMDR", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowMDR(byte[] THandle);

        [DllImport("SetupRu.dll", EntryPoint = "ShowAR700", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAR700(byte[] THandle);

        /// <summary>
        /// Expects a raw window handle, so a reflection caller must pass an IntPtr rather than a
        /// form object.
        /// </summary>
        [DllImport("SetupRu.dll", EntryPoint = "SetMainForm", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetMainForm(IntPtr THandle);

        /// <summary>
        /// Takes a pointer, not a string. The caller has to marshal the directory path to unmanaged
        /// memory itself and keep that memory valid at least until the call returns.
        /// </summary>
        [DllImport("SetupRu.dll", EntryPoint = "SetOpenDialogDir", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetOpenDialogDir(IntPtr path);

        [DllImport("SetupRu.dll", EntryPoint = "SetAccess", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetAccess(int Value);
        #endregion

        #region Ver.005
        /// <summary>
        /// The entry points in this and the later regions follow the same shape: a byte array in
        /// and an int result out.
        /// </summary>
        [DllImport("SetupRu.dll", EntryPoint = "ShowADM", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowADM(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowR2200", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowR2200(byte[] Param);
        [DllImport("SetupRu.dll", EntryPoint = "ShowIDR10", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowIDR10(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowR2200MeasurementSettings", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowR2200MeasurementSettings(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM0", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM0(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM1", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM1(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM2", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM2(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM23", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM23(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM3(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM3F", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM3F(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM4_505", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM4_505(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM4_506", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM4_506(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM5", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM5(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowTAP", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTAP(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM6", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM6(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM7", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM7(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM8", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM8(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowM10", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM10(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowCTRelay", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCTRelay(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowTIM3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTIM3(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowGISDM", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowGISDM(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowPDA", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDA(byte[] Param);
        [DllImport("SetupRu.dll", EntryPoint = "ShowPDAHF", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDAHF(byte[] Param);

        [DllImport("SetupRu.dll", EntryPoint = "ShowPDA3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDA3(byte[] Param);
        #endregion

        #region Ver.007
        [DllImport("SetupRu.dll", EntryPoint = "ShowCDM30", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM30(byte[] Param);
        [DllImport("SetupRu.dll", EntryPoint = "ShowCDM15", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM15(byte[] Param);
        [DllImport("SetupRu.dll", EntryPoint = "ShowCDM45", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM45(byte[] Param);
        [DllImport("SetupRu.dll", EntryPoint = "ShowAllCDMs", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAllCDMs(byte[] Param);
        #endregion

        #region Ver.009
        [DllImport("SetupRu.dll", EntryPoint = "ShowBLE", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBLE(byte[] Param);
        #endregion

        /// <summary>
        /// With IsInvariant false, this module is chosen only for a culture whose Name or
        /// two-letter language code is exactly "ru".
        /// </summary>
        public string Culture => "ru";
        public bool IsInvariant => false;
    }

    /// <summary>
    /// Declares the same method names as DLLRu, bound to SetupZh.dll. Keeping the names identical
    /// is what lets SerupIhm.Invoke call one name on whichever module GetDll returns.
    /// </summary>
    internal class DLLZh : IIhmSetupModule
    {
        #region Common
        [DllImport("SetupZh.dll", EntryPoint = "ShowBDMCB", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBDMCB(byte[] THandle);

        [DllImport("SetupZh.dll", EntryPoint = "RegisterFIRCallbacks", CallingConvention = CallingConvention.StdCall)]
        public static extern void RegisterFIRCallbacks(FirFilterTapCallback tapCallback);

        [DllImport("SetupZh.dll", EntryPoint = "SetDeviceId", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetDeviceId(byte[] data);

        [DllImport("SetupZh.dll", EntryPoint = "ShowTDMS", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTDMS(byte[] THandle);

        [DllImport("SetupZh.dll", EntryPoint = "ShowLTC2", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowLTC2(byte[] THandle);

        [DllImport("SetupZh.dll", EntryPoint = "ShowDiLin", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowDiLin(byte[] THandle);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM9", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM9(byte[] THandle);

        [DllImport("SetupZh.dll", EntryPoint = "ShowMDR", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowMDR(byte[] THandle);

        [DllImport("SetupZh.dll", EntryPoint = "ShowAR700", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAR700(byte[] THandle);

        [DllImport("SetupZh.dll", EntryPoint = "SetMainForm", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetMainForm(IntPtr THandle);

        [DllImport("SetupZh.dll", EntryPoint = "SetOpenDialogDir", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetOpenDialogDir(IntPtr path);

        [DllImport("SetupZh.dll", EntryPoint = "SetAccess", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetAccess(int Value);
        #endregion

        #region Ver.005
        [DllImport("SetupZh.dll", EntryPoint = "ShowADM", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowADM(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowR2200", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowR2200(byte[] Param);
        [DllImport("SetupZh.dll", EntryPoint = "ShowIDR10", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowIDR10(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowR2200MeasurementSettings", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowR2200MeasurementSettings(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM0", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM0(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM1", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM1(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM2", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM2(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM23", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM23(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM3(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM3F", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM3F(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM4_505", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM4_505(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM4_506", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM4_506(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM5", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM5(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowTAP", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTAP(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM6", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM6(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM7", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM7(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM8", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM8(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowM10", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM10(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowCTRelay", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCTRelay(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowTIM3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTIM3(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowGISDM", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowGISDM(byte[] Param);

        [DllImport("SetupZh.dll", EntryPoint = "ShowPDA", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDA(byte[] Param);
        [DllImport("SetupZh.dll", EntryPoint = "ShowPDAHF", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDAHF(byte[] Param);
        [DllImport("SetupZh.dll", EntryPoint = "ShowPDA3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDA3(byte[] Param);
        #endregion

        #region Ver.007
        [DllImport("SetupZh.dll", EntryPoint = "ShowCDM30", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM30(byte[] Param);
        [DllImport("SetupZh.dll", EntryPoint = "ShowCDM15", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM15(byte[] Param);
        [DllImport("SetupZh.dll", EntryPoint = "ShowCDM45", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM45(byte[] Param);
        [DllImport("SetupZh.dll", EntryPoint = "ShowAllCDMs", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAllCDMs(byte[] Param);
        #endregion

        #region Ver.009
        [DllImport("SetupZh.dll", EntryPoint = "ShowBLE", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBLE(byte[] Param);
        #endregion

        /// <summary>
        /// Matches the neutral culture "zh" directly, and region cultures such as "zh-CN" through
        /// their two-letter code "zh".
        /// </summary>
        public string Culture => "zh";
        public bool IsInvariant => false;
    }

    /// <summary>
    /// Holds no state besides the read-only module array, so every caller shares the same module
    /// instances.
    /// </summary>
    public static class SerupIhm
    {
        /// <summary>
        /// Forwards the filter-tap callback to the RegisterFIRCallbacks entry point of the module
        /// chosen for the culture. If no module or no such method is found, it returns without
        /// doing anything.
        /// </summary>
        public static void RegisterFirCallbacks(CultureInfo culture, FirFilterTapCallback tapCallback)
        {
            // Any exception is swallowed, including a TargetInvocationException that wraps a
            // native load failure. A missing library therefore leaves the callback unregistered
            // with no signal to the caller.
            try
            {
                // GetDll returns null when no culture matches and no module is invariant; the
                // null-conditional chain on the next line turns that into a quiet return.
                IIhmSetupModule module = GetDll(culture);
                var methodInfo = module?.GetType()?.GetMethod("RegisterFIRCallbacks");
                if (methodInfo == null)
                    return;
                // RegisterFIRCallbacks is static, so MethodInfo.Invoke ignores the module target;
                // the argument array must hold exactly the one delegate.
                methodInfo.Invoke(module, new object[] { tapCallback });
            }
            catch { }
        }

        /// <summary>
        /// Created once and shared by all calls. Order matters: each lookup step takes the first
        /// hit, so with duplicate Culture values or several invariant modules the earlier entry
        /// wins.
        /// </summary>
        private static readonly IIhmSetupModule[] modules = new IIhmSetupModule[]
        {
            new DLLZh(),
            new DLLEn(),
            new DLLRu(),
        };

        /// <summary>
        /// Three-step lookup: exact culture name, then language code, then the first invariant
        /// module. For "ru-RU" the first step finds nothing because no Culture is "ru-RU", and the
        /// second finds DLLRu through "ru". For "fr-FR", neither shown module matches, so the
        /// result depends on the invariant step. The culture must not be null, because the first
        /// lambda reads culture.Name.
        /// </summary>
        private static IIhmSetupModule GetDll(CultureInfo culture)
        {
            // Succeeds only when a module's Culture equals the full name, which for the shown
            // modules means a neutral culture such as "zh".
            IIhmSetupModule module = modules.FirstOrDefault(m => m.Culture == culture.Name);
            if (module != null)
                return module;
            // The language-only step catches specific cultures like "zh-TW", whose two-letter code
            // is "zh".
            module = modules.FirstOrDefault(m => m.Culture == culture.TwoLetterISOLanguageName);
            if (module != null)
                return module;
            // Returns null if no module reports IsInvariant; DLLRu and DLLZh both report false, so
            // neither is ever returned here.
            return modules.FirstOrDefault(m => m.IsInvariant);
        }

        /// <summary>
        /// Calls the method with the given name on the module chosen for the culture and returns
        /// its boxed result, which is an int for the Show entry points and null for void ones. It
        /// also returns null when the type has no method of that name, so a null result alone does
        /// not tell a void call from a misspelled name.
        /// </summary>
        public static object Invoke(string name, CultureInfo culture, params object[] parameters)
        {
            IIhmSetupModule module = GetDll(culture);
            // The name match is case-sensitive: "showmdr" returns null instead of finding ShowMDR.
            // Type.GetMethod(string) also searches public static methods, which is how the extern
            // declarations are found.
            MethodInfo methodInfo = module.GetType().GetMethod(name);
            if (methodInfo == null)
                return null;
            // Exceptions raised inside the called method, including native load failures, reach
            // the caller wrapped in TargetInvocationException. A wrong argument count throws
            // TargetParameterCountException directly.
            return methodInfo.Invoke(module, parameters);
        }
    }
}
