/*
 * A value that can be saved as text and read back, and reset to its default. UIParam and
 * UIEnumParam implement it, and SettingsSerializer saves and loads dictionaries of them.
 */
namespace colibri.settings
{
    public interface ISetting
    {
        string Serialize();

        void Deserialize(string value);

        void ResetToDefault();
    }
}
