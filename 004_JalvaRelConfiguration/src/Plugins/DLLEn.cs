/*
 * Declares the stdcall P/Invoke entry points of the native SetupEn.dll and reports the culture
 * this module serves. The runtime finds the library and binds each entry point only when that
 * method is first called. A missing DLL therefore raises DllNotFoundException, and a missing
 * export raises EntryPointNotFoundException, at that call rather than when the class loads. Every
 * Show function takes a byte buffer and returns the native int unchanged. The other functions pass
 * a buffer, a handle, a pointer or an int into the library.
 */
using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Configuration.Plugins
{
    /// <summary>
    /// Binds the English setup library with the same entry points as DLLRu.
    /// </summary>
    internal class DLLEn : IIhmSetupModule
    {
        #region Common
        /// <summary>
        /// A byte array is blittable, so it is pinned and passed as a pointer to its first element.
        /// The native dialog reads and writes the caller's array in place. No length goes with it,
        /// so the array must be at least as long as the library expects.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "ShowBDMCB", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBDMCB(byte[] THandle);
        /// <summary>
        /// The delegate is marshalled as a function pointer. If the library keeps that pointer for
        /// later calls, the caller must hold a reference to the delegate for as long as it may be
        /// called. Otherwise the garbage collector can free it and a later callback fails.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "RegisterFIRCallbacks", CallingConvention = CallingConvention.StdCall)]
        public static extern void RegisterFIRCallbacks(FirFilterTapCallback tapCallback);

        /// <summary>
        /// Only a pointer is passed and nothing is returned, so the managed side gets no sign of
        /// whether the data was accepted.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "SetDeviceId", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetDeviceId(byte[] data);

        /// <summary>
        /// Uses the same contract as ShowBDMCB: the buffer is passed pinned and is edited in place,
        /// and the int comes straight from the native function.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "ShowTDMS", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTDMS(byte[] THandle);

        [DllImport("SetupEn.dll", EntryPoint = "ShowLTC2", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowLTC2(byte[] THandle);

        [DllImport("SetupEn.dll", EntryPoint = "ShowDiLin", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowDiLin(byte[] THandle);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM9", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM9(byte[] THandle);

        /// <summary>
        /// Each EntryPoint string must match the export name in SetupEn.dll. A name that does not
        /// match fails only when that one method is first called.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "ShowMDR", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowMDR(byte[] THandle);

        [DllImport("SetupEn.dll", EntryPoint = "ShowAR700", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAR700(byte[] THandle);
        /// <summary>
        /// The IntPtr handle is passed as is, with no marshalling. If the library keeps it, it must
        /// stay valid for as long as the library may use it.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "SetMainForm", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetMainForm(IntPtr THandle);
        /// <summary>
        /// The path is a raw unmanaged pointer, not a string, so the marshaller neither allocates
        /// nor frees anything. The caller chooses the encoding, keeps the memory alive during the
        /// call and releases it afterwards.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "SetOpenDialogDir", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetOpenDialogDir(IntPtr path);

        /// <summary>
        /// The int goes by value, and no range check happens on the managed side.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "SetAccess", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetAccess(int Value);
        #endregion

        #region Ver.005
        /// <summary>
        /// The buffer here is named Param rather than THandle. Parameter names have no effect on
        /// marshalling, so the in-place buffer contract is the same.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "ShowADM", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowADM(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowR2200", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowR2200(byte[] Param);
        [DllImport("SetupEn.dll", EntryPoint = "ShowIDR10", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowIDR10(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowR2200MeasurementSettings", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowR2200MeasurementSettings(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM0", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM0(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM1", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM1(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM2", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM2(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM23", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM23(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM3(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM3F", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM3F(byte[] Param);

        /// <summary>
        /// The two M4 variants are separate exports, so the caller must pick the entry point that
        /// matches the layout of its buffer.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "ShowM4_505", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM4_505(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM4_506", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM4_506(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM5", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM5(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowTAP", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTAP(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM6", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM6(byte[] Param);
        [DllImport("SetupEn.dll", EntryPoint = "ShowM7", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM7(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM8", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM8(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowM10", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowM10(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowCTRelay", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCTRelay(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowTIM3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowTIM3(byte[] Param);
        [DllImport("SetupEn.dll", EntryPoint = "ShowGISDM", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowGISDM(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowPDA", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDA(byte[] Param);
        [DllImport("SetupEn.dll", EntryPoint = "ShowPDAHF", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDAHF(byte[] Param);

        [DllImport("SetupEn.dll", EntryPoint = "ShowPDA3", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowPDA3(byte[] Param);
        #endregion

        #region Ver.007
        /// <summary>
        /// Like every import here, this binds lazily. A library that lacks the export still serves
        /// all the other calls.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "ShowCDM30", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM30(byte[] Param);
        [DllImport("SetupEn.dll", EntryPoint = "ShowCDM15", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM15(byte[] Param);
        [DllImport("SetupEn.dll", EntryPoint = "ShowCDM45", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowCDM45(byte[] Param);
        [DllImport("SetupEn.dll", EntryPoint = "ShowAllCDMs", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowAllCDMs(byte[] Param);
        #endregion

        #region Ver.009
        /// <summary>
        /// Has the same buffer-in, int-out contract as the other Show functions.
        /// </summary>
        [DllImport("SetupEn.dll", EntryPoint = "ShowBLE", CallingConvention = CallingConvention.StdCall)]
        public static extern int ShowBLE(byte[] Param);
        #endregion

        /// <summary>
        /// Both members are constant expressions, so every instance reports the same values
        /// whatever library is actually loaded.
        /// </summary>
        public string Culture => "en";
        /// <summary>
        /// English serves every culture that has no module of its own.
        /// </summary>
        public bool IsInvariant => true;
    }
}
