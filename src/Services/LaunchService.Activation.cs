using System.Runtime.InteropServices;

namespace DeskProfiles.Services;

public partial class LaunchService
{
    /// <summary>CLSID_ApplicationActivationManager de Windows (shobjidl).</summary>
    [ComImport]
    [Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    class ApplicationActivationManager { }
}
