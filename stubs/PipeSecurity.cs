/*
 * Stand-in for the Windows pipe access control types (System.Security.Principal.SecurityIdentifier,
 * System.IO.Pipes.PipeSecurity, PipeAccessRule and NamedPipeServerStreamAcl), compiled in when not
 * building on Windows, where they throw PlatformNotSupportedException. The rules are accepted and
 * kept, and Create makes a plain NamedPipeServerStream with the same name and options.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.Security.Principal
{
    internal sealed record SecurityIdentifier(WellKnownSidType SidType, SecurityIdentifier? DomainSid);
}

namespace System.IO.Pipes
{
    internal sealed record PipeAccessRule(SecurityIdentifier Identity, PipeAccessRights Rights, AccessControlType Type);

    internal sealed class PipeSecurity
    {
        private readonly List<PipeAccessRule> _rules = [];

        public void AddAccessRule(PipeAccessRule rule) => _rules.Add(rule);
    }

    internal static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity? pipeSecurity) =>
            new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
    }
}
