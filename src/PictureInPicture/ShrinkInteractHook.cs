/*
 * Calls into ShrinkInteractHook.dll, the app's native hook library that AppManager
 * .LoadNativeLibraries copies to the local "dlls" folder and puts on the DLL search path. It hooks
 * the thread of a shrunk window so the posted message id can forward mouse interaction to it.
 * Only InstallHookIfNeeded is named by the code (PipSession's log); the other two export names
 * are inferred from their use. The library is not in the tree: where it can't be loaded, the hook
 * is reported as not installed (false, message id 0, nothing to remove).
 */
using System;
using System.Runtime.InteropServices;

namespace PictureInPicture
{
    internal static class ShrinkInteractHook
    {
        private const string HookDll = "ShrinkInteractHook.dll";

        private static readonly Lazy<bool> Loaded = new Lazy<bool>(() => NativeLibrary.TryLoad(HookDll, typeof(ShrinkInteractHook).Assembly, null, out _));

        public static bool InstallHookIfNeeded(uint threadId) => Loaded.Value && NativeInstallHookIfNeeded(threadId);

        public static bool UninstallHook(uint threadId) => Loaded.Value && NativeUninstallHook(threadId);

        public static uint GetHookMessageId() => Loaded.Value ? NativeGetHookMessageId() : 0u;

        [DllImport(HookDll, EntryPoint = "InstallHookIfNeeded")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeInstallHookIfNeeded(uint threadId);

        [DllImport(HookDll, EntryPoint = "UninstallHook")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeUninstallHook(uint threadId);

        [DllImport(HookDll, EntryPoint = "GetHookMessageId")]
        private static extern uint NativeGetHookMessageId();
    }
}
