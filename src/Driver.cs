/*
 * Hosts the Session in a Unity component: Update creates it lazily and drives it, LateUpdate
 * animates, and any Update error disposes it and stops the component for good.
 */
using UnityEngine;

namespace DravoTix.VRMAvatarMod;

public sealed class Driver(nint ptr) : MonoBehaviour(ptr)
{
    Session? session;
    bool stopped;

    void Update()
    {
        if (stopped)
            return;

        try
        {
            session ??= new Session();
            session.Update();
        }
        catch (Exception error)
        {
            stopped = true;
            Plugin.Logger.LogError(error);
            OnDestroy();
        }
    }

    void LateUpdate() => session?.Animate();

    void OnDestroy()
    {
        session?.Dispose();
        session = null;
    }
}
