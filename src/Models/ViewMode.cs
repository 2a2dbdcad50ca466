namespace DravoTix.VRMAvatarMod.Models;

/// <summary>Camera view origin.</summary>
public enum ViewMode { First, Rear, Front }
