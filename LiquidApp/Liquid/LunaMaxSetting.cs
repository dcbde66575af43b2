using System.Text.Json.Nodes;
using UI.Interfaces;

namespace Liquid;

/// <summary>
/// The engine keeps Luna's maximum resolution as JSON {"width","height"} and its maximum refresh
/// rate in Hz; Off is 0 in both.
/// </summary>
public static class LunaMaxSetting
{
	static (int width, int height) SizeOf(LunaMaxResolution resolution) => resolution switch
	{
		LunaMaxResolution.Res1280x720 => (1280, 720),
		LunaMaxResolution.Res1920x1080 => (1920, 1080),
		LunaMaxResolution.Res2560x1440 => (2560, 1440),
		LunaMaxResolution.Res3840x2160 => (3840, 2160),
		_ => (0, 0)
	};

	/// <summary>
	/// A size that matches no listed resolution counts as Off.
	/// </summary>
	public static LunaMaxResolution FromJsonSize(JsonNode json)
	{
		var size = (json["width"]!.GetValue<int>(), json["height"]!.GetValue<int>());
		return Enum.GetValues<LunaMaxResolution>().FirstOrDefault(res => SizeOf(res) == size);
	}

	public static JsonNode ToJsonSize(LunaMaxResolution resolution)
	{
		var (width, height) = SizeOf(resolution);
		return new JsonObject { ["width"] = width, ["height"] = height };
	}

	/// <summary>
	/// A rate that matches no listed value counts as Off.
	/// </summary>
	public static LunaMaxRefreshRate FromFloat(float hz) => hz switch
	{
		30f => LunaMaxRefreshRate.Hz30,
		60f => LunaMaxRefreshRate.Hz60,
		_ => LunaMaxRefreshRate.Off
	};

	public static float ToFloat(LunaMaxRefreshRate rate) => rate switch
	{
		LunaMaxRefreshRate.Hz30 => 30f,
		LunaMaxRefreshRate.Hz60 => 60f,
		_ => 0f
	};
}
