/*
 * Stand-in for System.Security.Principal.WindowsIdentity, compiled in when not building on
 * Windows: GetCurrent().IsSystem is true only when the process runs under an account named SYSTEM.
 */
namespace System.Security.Principal;

internal sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity(bool isSystem) => IsSystem = isSystem;

    public bool IsSystem { get; }

    public static WindowsIdentity GetCurrent() =>
        new(Environment.UserName.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase));

    public void Dispose() { }
}
