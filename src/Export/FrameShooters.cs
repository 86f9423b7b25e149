/*
 * Frame shooters take the frames of an animation export: FrameShooterSimple renders the camera at
 * a fixed size, FrameShooterEquirect a spherical panorama. Each waits its number of frames before
 * a shot, so the view settles after the animation has moved.
 */
using System.Collections;
using UnityEngine;

namespace colibri.export
{
    public interface IFrameShooter
    {
        /// <summary>
        /// The size of the frames it takes.
        /// </summary>
        Vector2Int GetResolution();
        /// <summary>
        /// Waits, then takes the view into frame (a texture of GetResolution's size).
        /// </summary>
        IEnumerator Shoot(Texture2D frame);
    }

    public class FrameShooterSimple : IFrameShooter
    {
        readonly int width, height, waitFrames;

        public FrameShooterSimple(int width, int height, int waitFrames)
        {
            this.width = width;
            this.height = height;
            this.waitFrames = waitFrames;
        }

        public Vector2Int GetResolution()
        {
            return new Vector2Int(width, height);
        }

        public IEnumerator Shoot(Texture2D frame)
        {
            yield return FPSController.WaitForNumFrames(waitFrames);
            ImageExporter.Render(frame);
        }
    }

    /// <summary>
    /// Takes 2 * size x size panoramas.
    /// </summary>
    public class FrameShooterEquirect : IFrameShooter
    {
        readonly int size, waitFrames;

        public FrameShooterEquirect(int size, int waitFrames)
        {
            this.size = size;
            this.waitFrames = waitFrames;
        }

        public Vector2Int GetResolution()
        {
            return new Vector2Int(2 * size, size);
        }

        public IEnumerator Shoot(Texture2D frame)
        {
            yield return FPSController.WaitForNumFrames(waitFrames);
            ImageExporter.RenderEquirect(frame);
        }
    }
}
