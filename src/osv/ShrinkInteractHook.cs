/*
 * Calls into ShrinkInteractHook.dll, the app's native hook library that AppManager
 * .LoadNativeLibraries copies to the local "dlls" folder and puts on the DLL search path. It hooks
 * the thread of a shrunk window so the posted message id can forward mouse interaction to it.
 * Only InstallHookIfNeeded is named by the code (PipSession's log); the other two export names
 * are inferred from their use.
 */
using System.Runtime.InteropServices;

namespace LyG
{
    internal static class ShrinkInteractHook
    {
        private const string HookDll = "ShrinkInteractHook.dll";

        [DllImport(HookDll)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InstallHookIfNeeded(uint threadId);

        [DllImport(HookDll)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UninstallHook(uint threadId);

        [DllImport(HookDll)]
        public static extern uint GetHookMessageId();
    }
}
