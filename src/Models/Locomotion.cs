/*
 * Turns speed and crouch state into movement flags; when the character is not grounded, ForFrame
 * replaces them with an airborne-only state.
 */
namespace DravoTix.VRMAvatarMod.Models;

internal readonly record struct Locomotion(bool Walking, bool Running, bool Crouching, bool MidAir)
{
  public Locomotion ForFrame(bool grounded)
    => grounded ? this : new(false, false, false, true);
  public static Locomotion FromMovement(
    float speed, float walkSpeed, float runSpeed, bool crouched
  )
  {
    var walking = speed > 0.1f;
    // Running needs speed above the midpoint: with walk 2 and run 6, that means above 4.
    var running = walking && !crouched && runSpeed > walkSpeed && speed > (walkSpeed + runSpeed) / 2;
    return new(walking && !running, running, crouched, false);
  }
}
