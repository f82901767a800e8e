/*
 * Shows the Windows open-file dialog on a background STA thread and passes the chosen path back to
 * the game through a volatile field. Open starts the dialog unless one is already up or the
 * platform is not Windows. The game then polls TryTakeResult, which hands out each picked path
 * once and clears it. IsOpen stays true until the dialog thread finishes, whether a file was
 * picked, the dialog was cancelled or an exception was thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Mailbox;

// The native Windows "Open file" dialog, for picking an audio file to import. Windows only; on
// other platforms the dialog is not offered and a path has to be entered by hand.
internal static class FilePicker
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW([In, Out] OpenFileName ofn);

    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_EXPLORER = 0x00080000;

    /// <summary>
    /// Keeps a second dialog from opening; it is set on the calling thread and cleared by the
    /// dialog thread.
    /// </summary>
    private static volatile bool _isOpen;
    /// <summary>
    /// Null means no pending pick; only a successful dialog writes it, and TryTakeResult clears it.
    /// </summary>
    private static volatile string _result;

    public static bool IsSupported =>
        Application.platform is RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor;

    public static bool IsOpen => _isOpen;

    public static void Open()
    {
        if (_isOpen || !IsSupported)
        {
            return;
        }
        _isOpen = true;
        // Read here rather than on the dialog thread, because GetActiveWindow only sees windows of
        // the calling thread.
        var owner = GetActiveWindow();
        // opens the dialog on its own thread so the game doesn't freeze while it's up
        var thread = new Thread(() => Run(owner)) { IsBackground = true, Name = "Mailbox file picker" };
        // The common dialogs need a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static bool TryTakeResult(out string path)
    {
        path = _result;
        if (path is null)
        {
            return false;
        }
        _result = null;
        return true;
    }

    private static void Run(IntPtr owner)
    {
        try
        {
            var ofn = new OpenFileName
            {
                hwndOwner = owner,
                // each filter entry is a pair of null-terminated strings, the list ends with an extra null
                lpstrFilter = "Audio files (*.wav, *.ogg, *.mp3)\0*.wav;*.ogg;*.mp3\0All files (*.*)\0*.*\0\0",
                lpstrFile = new string('\0', 1024),
                lpstrTitle = "Mailbox - choose a sound",
                Flags = OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_NOCHANGEDIR | OFN_EXPLORER,
            };
            // Tells the dialog the buffer size in characters, here 1024.
            ofn.nMaxFile = ofn.lpstrFile.Length;
            // Computed after the fields are filled, so it matches the marshaled size Windows
            // checks.
            ofn.lStructSize = Marshal.SizeOf(ofn);
            if (GetOpenFileNameW(ofn))
            {
                // The returned buffer is padded with nulls; a cancelled dialog returns false and
                // leaves _result null.
                var path = ofn.lpstrFile?.TrimEnd('\0');
                if (!string.IsNullOrEmpty(path))
                {
                    _result = path;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not open the file dialog: " + ex.Message);
        }
        finally
        {
            _isOpen = false;
        }
    }

    // the Windows OPENFILENAME structure
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class OpenFileName
    {
        /// <summary>
        /// Field order and types must match the native structure exactly, since the layout is
        /// sequential.
        /// </summary>
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public string lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public string lpstrFile;
        public int nMaxFile;
        public string lpstrFileTitle;
        public int nMaxFileTitle;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }
}
