/*
 * Checks the screen size every frame and raises ScreenSizeChangeEvent when the width or height
 * differs from the last size seen. Its early execution order lets it run before default-order
 * scripts.
 */
using UnityEngine;

[DefaultExecutionOrder(-1000)]
public class ResolutionChangeListener : MonoBehaviour
{
    public delegate void ScreenSizeChangeEventHandler(int Width, int Height);
    public event ScreenSizeChangeEventHandler ScreenSizeChangeEvent;

    private Vector2 lastScreenSize;

    // create singleton instance
    private static ResolutionChangeListener instance;
    /// <summary>
    /// Set in Awake, so with several listeners the last one to wake is the one returned.
    /// </summary>
    public static ResolutionChangeListener Instance { get { return instance; } }

    protected virtual void OnScreenSizeChange(int Width, int Height)
    {
        if (ScreenSizeChangeEvent != null)
            ScreenSizeChangeEvent(Width, Height);

    }


    private void Awake()
    {
        // Starting from the current size means no event is raised at startup, only on later
        // changes.
        lastScreenSize.x = Screen.width;
        lastScreenSize.y = Screen.height;
        instance = this;
    }

    private void Update()
    {
        if (lastScreenSize.x != Screen.width || lastScreenSize.y != Screen.height)
        {
            lastScreenSize.x = Screen.width;
            lastScreenSize.y = Screen.height;
            // The stored size is updated before the event, so a handler that reads it sees the new
            // size.
            OnScreenSizeChange(Screen.width, Screen.height);
        }
    }
}
