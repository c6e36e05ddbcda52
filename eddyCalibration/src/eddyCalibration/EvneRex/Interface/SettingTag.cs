/*
 * Display tags that ParsePostfixes derives from setting-name suffixes.
 */
namespace eddyCalibration.EvneRex.Interface
{
    public enum SettingTag
    {
        Hidden = 1,
        Visible = 2,
        Dropdown = 3,
    }
}
