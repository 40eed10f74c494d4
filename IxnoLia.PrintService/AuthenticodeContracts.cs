namespace IxnoLia.PrintService;

/// <summary>
/// Publisher is nullable, so callers cannot assume a signer name.
/// </summary>
public sealed record AuthenticodeVerification(bool Valid, string? Publisher);

/// <summary>Windows' signature trust check of an executable.</summary>
public interface IAuthenticodeVerifier
{
    AuthenticodeVerification Verify(string path);
}
