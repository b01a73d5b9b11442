// Stand-in for System.Net.Security.SslClientAuthenticationOptions and
// SslStream.AuthenticateAsClientAsync(options, token), which the net48 reference assemblies lack.
// Mono's System.dll has both at run time; the extension hands the options over to Mono's own method.
using System.Reflection;

namespace System.Net.Security;

/// <summary>
/// Only two of .NET's options exist here; others, such as ClientCertificates, are absent.
/// </summary>
public sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}

public static class SslStreamShims
{
    extension(SslStream stream)
    {
        public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken cancellationToken)
        {
            var runtimeType = typeof(SslStream).Assembly.GetType("System.Net.Security.SslClientAuthenticationOptions")
                ?? throw new PlatformNotSupportedException("SslClientAuthenticationOptions needs Mono.");
            var method = typeof(SslStream).GetMethod(nameof(SslStream.AuthenticateAsClientAsync), [runtimeType, typeof(CancellationToken)])!;
            var runtimeOptions = Activator.CreateInstance(runtimeType);
            runtimeType.GetProperty(nameof(options.TargetHost))!.SetValue(runtimeOptions, options.TargetHost);
            runtimeType.GetProperty(nameof(options.RemoteCertificateValidationCallback))!.SetValue(runtimeOptions, options.RemoteCertificateValidationCallback);
            try
            {
                return (Task)method.Invoke(stream, [runtimeOptions, cancellationToken])!;
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                throw ex.InnerException;
            }
        }
    }
}
