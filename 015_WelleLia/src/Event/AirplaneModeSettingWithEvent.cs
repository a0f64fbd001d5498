using WelleLia.Models.AndroidModels;

namespace WelleLia.Event;

/// <summary>The airplane-mode settings the server pushes, held by StaticValues and read by the device policies.</summary>
public class AirplaneModeSettingWithEvent : AirplaneModeSetting
{
}
