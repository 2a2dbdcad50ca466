namespace DravoTix.VRMAvatarMod.Models;

/// <summary>Renderer material cutoff behaviour VRM supports.</summary>
public enum SurfaceMode : byte { Opaque, Cutout, Transparent }
