/*
 * Shows the shell's folder picker through COM and returns the chosen folder's path, or null for
 * one specific failure result from Show. Choose creates the dialog, sets its options and captions,
 * and opens it at the nearest existing ancestor of the given path. The finally block frees the
 * native string and releases every COM object it obtained, whether Choose returns or throws.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NorleNix.Setup {
    internal static class FolderPicker {
        /// <summary>
        /// With IUnknown layout, calls bind by vtable slot, so these members must keep this exact
        /// order and count; moving or dropping one makes every later call reach the wrong native
        /// method.
        /// </summary>
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog {
            /// <summary>
            /// PreserveSig returns the raw HRESULT instead of throwing, so Choose can test for one
            /// code before other failures become exceptions.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr types); void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie); void Unadvise(uint cookie); void SetOptions(uint options); void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem folder); void SetFolder(IShellItem folder); void GetFolder(out IShellItem folder); void GetCurrentSelection(out IShellItem selection);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName(out IntPtr name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title); void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text); void GetResult(out IShellItem result); void AddPlace(IShellItem place, uint alignment);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension); void Close(int result); void SetClientGuid(ref Guid guid); void ClearClientData(); void SetFilter(IntPtr filter);
        }
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem {
            void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result); void GetParent(out IShellItem parent);
            void GetDisplayName(uint format, out IntPtr name); void GetAttributes(uint mask, out uint attributes); void Compare(IShellItem other, uint hint, out int order);
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, out IShellItem item);
        internal static string Choose(Window owner, string currentPath) {
            IFileDialog dialog = null; IShellItem initial = null, selected = null; IntPtr text = IntPtr.Zero;
            try {
                dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")));
                uint options; dialog.GetOptions(out options);
                // The current options are read first and ORed with the extra flags, so options the
                // dialog already had are kept.
                dialog.SetOptions(options | 0x20u | 0x40u | 0x800u | 0x8u);
                dialog.SetTitle("Папка установки ПалКонт"); dialog.SetOkButtonLabel("Выбрать");
                string folder = currentPath;
                while (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder)) folder = System.IO.Path.GetDirectoryName(folder);
                if (!string.IsNullOrEmpty(folder)) { var iid = typeof(IShellItem).GUID; SHCreateItemFromParsingName(folder, IntPtr.Zero, ref iid, out initial); dialog.SetFolder(initial); }
                int result = dialog.Show(new WindowInteropHelper(owner).Handle);
                // This one failure code yields null; ThrowExceptionForHR throws for any other
                // failure.
                if (result == unchecked((int)0x800704c7)) return null;
                Marshal.ThrowExceptionForHR(result); dialog.GetResult(out selected); selected.GetDisplayName(0x80058000u, out text);
                return Marshal.PtrToStringUni(text);
            } finally {
                // The display name comes from COM task memory, so it is freed with FreeCoTaskMem;
                // the COM objects are then released in reverse order of creation.
                if (text != IntPtr.Zero) Marshal.FreeCoTaskMem(text);
                if (selected != null) Marshal.ReleaseComObject(selected);
                if (initial != null) Marshal.ReleaseComObject(initial);
                if (dialog != null) Marshal.ReleaseComObject(dialog);
            }
        }
    }
}
