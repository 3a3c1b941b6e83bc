// Stand-in for the game's camera (Mafi.Unity.Camera): OrbitalCameraModel with the edge pan that
// Overlord's resize grip switches off while it drags. Written from the mod's callers; not the real API.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mafi.Unity.Camera
{
    public class OrbitalCameraModel
    {
        /// <summary>How close to the screen edge (pixels) the mouse must be to pan.</summary>
        private const float EdgePx = 4f;

        /// <summary>Pan speed in world units per second.</summary>
        private const float PanSpeed = 20f;

        /// <summary>Where the camera looks, on the ground plane.</summary>
        public Vector2 Position { get; private set; }

        /// <summary>
        /// Host-facing, once a frame: pans while the mouse (Input.mousePosition, y up from the
        /// bottom) is within a few pixels of a screen edge. Returns whether the camera moved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool processKeyboardAndEdgePan()
        {
            Vector2 mouse = Input.mousePosition;
            if (mouse.x < 0f || mouse.y < 0f || mouse.x > Screen.width || mouse.y > Screen.height)
            {
                return false;
            }
            float dx = mouse.x <= EdgePx ? -1f : mouse.x >= Screen.width - EdgePx ? 1f : 0f;
            float dy = mouse.y <= EdgePx ? -1f : mouse.y >= Screen.height - EdgePx ? 1f : 0f;
            if (dx == 0f && dy == 0f)
            {
                return false;
            }
            Position = Position + new Vector2(dx, dy) * (PanSpeed * Time.unscaledDeltaTime);
            return true;
        }
    }
}
