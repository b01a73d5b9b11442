// Stand-in for the SharpGen.Runtime members DesktopDuplicator uses (the Vortice.Direct3D11/DXGI
// packages are served only for net8+). Only what the program calls; see Vortice.Direct3D11.cs.
using System;

namespace SharpGen.Runtime;

/// <summary>An HRESULT.</summary>
public readonly struct Result : IEquatable<Result>
{
    public Result(int code) => Code = code;

    public int Code { get; }
    public bool Success => Code >= 0;
    public bool Failure => Code < 0;

    public static readonly Result NoInterface = new(unchecked((int)0x80004002));
    public static readonly Result NotImplemented = new(unchecked((int)0x80004001));

    /// <summary>Throws <see cref="SharpGenException"/> for a failure code.</summary>
    public void CheckError()
    {
        if (Failure) throw new SharpGenException(this);
    }

    public bool Equals(Result other) => Code == other.Code;
    public override bool Equals(object? obj) => obj is Result other && Equals(other);
    public override int GetHashCode() => Code;
    public override string ToString() => $"HRESULT 0x{Code:X8}";
    public static bool operator ==(Result left, Result right) => left.Code == right.Code;
    public static bool operator !=(Result left, Result right) => left.Code != right.Code;
    public static implicit operator Result(int code) => new(code);
}

public class SharpGenException : Exception
{
    public SharpGenException(Result result) : base(result.ToString()) => Descriptor = result;

    public Result Descriptor { get; }
}

/// <summary>
/// Base of the COM wrappers. No native object is ever wrapped here (device creation fails first),
/// so every interface query fails the way an unsupported one does.
/// </summary>
public abstract class ComObject : IDisposable
{
    public T QueryInterface<T>() where T : ComObject => throw new SharpGenException(Result.NoInterface);

    public void Dispose()
    {
    }
}
