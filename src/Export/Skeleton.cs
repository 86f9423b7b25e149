// SKELETON: to be filled
using System;
using System.Collections;
using UnityEngine;

namespace colibri.export
{
    using Action = System.Action;

    public class ImageExporter
    {
        public static void SaveTextureToFile(Texture2D texture, string path) { }
        public static IEnumerator CaptureScreen(Action<Texture2D, string> save, int superSampling, string path, Action onFinish, int waitFrames) { yield break; }
        public static IEnumerator CaptureScreenWithTargetSize(Action<Texture2D, string> save, int superSampling, int width, int height, string path, Action onFinish, int waitFrames) { yield break; }
        public static IEnumerator CaptureSphericalScreen(Action<Texture2D, string> save, int size, string path, Action onFinish, int waitFrames) { yield break; }
        public static IEnumerator CaptureCubemap6x1Screen(Action<Texture2D, string> save, int size, string path, Action onFinish, int waitFrames) { yield break; }
        public static IEnumerator CaptureCubemap6x6Screen(Action<Texture2D, string> save, int size, string path, Action onFinish, int waitFrames) { yield break; }
    }

    public interface IFrameShooter
    {
        Vector2Int GetResolution();
    }

    public class FrameShooterSimple : IFrameShooter
    {
        public FrameShooterSimple(int width, int height, int waitFrames) { }
        public Vector2Int GetResolution() => new Vector2Int();
    }

    public class FrameShooterEquirect : IFrameShooter
    {
        public FrameShooterEquirect(int size, int waitFrames) { }
        public Vector2Int GetResolution() => new Vector2Int();
    }

    public interface IAnimationExporterImpl
    {
    }

    public class AnimationExporterSequenceImpl : IAnimationExporterImpl
    {
        public AnimationExporterSequenceImpl(string dir, string name, string ext) { }
    }

    public class AnimationExporterVideoImpl : IAnimationExporterImpl
    {
        public string Error;
        public AnimationExporterVideoImpl(CbVideoConfig config) { }
    }

    public class AnimationExporter
    {
        public int FPS;
        public event Action OnFinish;
        public AnimationExporter(AnimationController controller) { }
        public void SetFrameShooterImpl(IFrameShooter shooter) { }
        public void SetExporterImpl(IAnimationExporterImpl impl) { }
        public IEnumerator Export() { yield break; }
        public void Abort() { }
    }
}
