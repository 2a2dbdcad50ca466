/*
 * Holds third-person camera offsets, each clamped to its range on every set, and a view mode that
 * cycles first, rear, front. It also provides easing and pitch helpers.
 */
using System.Text.Json.Serialization;
namespace DravoTix.VRMAvatarMod.Models;

public sealed class CameraSettings
{
  public const float DefaultDistance = 2.8f;

  private float distance = DefaultDistance, shoulder, height;
  private ViewMode mode;

  public float Distance
  {
    get => distance;
    set => distance = Math.Clamp(value, 1.2f, 5f);
  }
  public float Shoulder
  {
    get => shoulder;
    set => shoulder = Math.Clamp(value, -0.8f, 0.8f);
  }
  public float Height
  {
    get => height;
    set => height = Math.Clamp(value, -0.6f, 0.8f);
  }
  public bool Remember { get; set; }

  [JsonIgnore]
  public ViewMode Mode
  {
    get => mode;
    // An undefined enum value falls back to First.
    set => mode = Enum.IsDefined(value) ? value : ViewMode.First;
  }
  public ViewMode SavedMode { get; set; }

  public void Cycle() => Mode = Mode switch
  {
    ViewMode.First => ViewMode.Rear,
    ViewMode.Rear => ViewMode.Front,
    _ => ViewMode.First,
  };

  public void Reset()
  {
    Distance = DefaultDistance;
    Shoulder = Height = 0f;
  }

  internal static float Clearance(float current, float limit, float seconds)
  {
    // Shrinking, or a start at zero or below, snaps straight to the limit. Growth eases toward it:
    // after 0.1 seconds, 1 - e^-1, about 63% of the gap, is covered.
    if (current <= 0 || limit <= current) return limit;
    return current + (limit - current) * (1 - MathF.Exp(-10f * seconds));
  }

  internal static float Pitch(float look, bool front)
    => Math.Clamp(front ? 8f : look, -55f, 65f);
}
