/*
 * Carries the short reason text for a rejected update envelope, signature or manifest.
 */
namespace GalleRa.Core.Update;

public sealed class UpdateManifestException : Exception
{
    public UpdateManifestException(string message) : base(message)
    {
    }
}
