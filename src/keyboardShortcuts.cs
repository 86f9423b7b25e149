/*
 * The navigation keys and mouse actions of each keymap, as the info panel lists them.
 */
public class keyboardShortcuts
{
    public static string sketchupShortcutsString =
        "Orbit: middle mouse button drag\n" +
        "Pan: Shift + middle mouse button drag\n" +
        "Zoom: mouse wheel\n" +
        "Walk: W A S D or arrow keys";

    public static string rhinoShortcutsString =
        "Orbit: right mouse button drag\n" +
        "Pan: Shift + right mouse button drag\n" +
        "Zoom: mouse wheel\n" +
        "Walk: W A S D or arrow keys";
}
