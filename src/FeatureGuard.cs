/*
 * Runs a repeated update under a guard that reports every failure and switches the update off
 * permanently when the error chain shows a missing or unloadable binding.
 */
using System.IO;

namespace DravoTix.VRMAvatarMod;

sealed class FeatureGuard
{
    public bool Disabled { get; private set; }

    public static bool MissingBinding(Exception error)
    {
        // Walks the InnerException chain, so a load error wrapped in another exception still
        // counts.
        for (Exception? exception = error; exception != null; exception = exception.InnerException)
            if (exception is MissingMemberException or TypeLoadException or FileLoadException
                or FileNotFoundException or BadImageFormatException)
                return true;
        return false;
    }

    public void Run(Action update, Action<Exception> failed)
    {
        if (Disabled)
            return;

        try
        {
            update();
        }
        catch (Exception error)
        {
            // Other errors leave the guard enabled, so the update is tried again on the next call.
            Disabled = MissingBinding(error);
            failed(error);
        }
    }
}
