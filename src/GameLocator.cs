using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Microsoft.Win32;

namespace BetterRTNW;

public enum GameFolderStatus
{
    Supported,
    FolderMissing,
    FilesNotFound,
    FilesMissing,
    UnsupportedContents,
    Ambiguous,
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
internal partial interface IFileDialog
{
    /// <summary>
    /// Returns the HRESULT instead of throwing, so a cancelled dialog comes back as a result code.
    /// </summary>
    [PreserveSig]
    int Show(IntPtr parent);

    /// <summary>
    /// These declarations only hold vtable slots so later methods line up. Their real signatures
    /// differ, so they must not be called, and the order must not change.
    /// </summary>
    void SetFileTypes();
    void SetFileTypeIndex();
    void GetFileTypeIndex();
    void Advise();
    void Unadvise();
    void SetOptions(uint options);
    void GetOptions(out uint options);
    void SetDefaultFolder(IShellItem folder);
    void SetFolder(IShellItem folder);
    void GetFolder(out IShellItem folder);
    void GetCurrentSelection(out IShellItem item);
    void SetFileName(string name);
    void GetFileName(out string name);
    void SetTitle(string title);
    void SetOkButtonLabel(string text);
    void SetFileNameLabel(string label);
    void GetResult(out IShellItem item);
    void AddPlace(IShellItem item, int alignment);
    void SetDefaultExtension(string extension);
    void Close(int result);
    void SetClientGuid(in Guid client);
    void ClearClientData();
    void SetFilter(IntPtr filter);
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
internal partial interface IShellItem
{
    /// <summary>
    /// Slot placeholders, as in IFileDialog; only GetDisplayName is declared with its parameters.
    /// </summary>
    void BindToHandler();
    void GetParent();
    void GetDisplayName(uint kind, out string name);
    void GetAttributes();
    void Compare();
}

public enum PackMismatch
{
    NoGameFiles,
    GameOlderThanPack,
    PackOlderThanGame,
    UnknownContents,
}
