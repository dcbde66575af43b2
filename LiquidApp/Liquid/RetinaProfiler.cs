/*
 * Runs a native Retina performance test and returns its value, or logs and returns null on
 * failure.
 */
namespace Liquid;

public class RetinaProfiler
{
	unsafe public static int? FPSPerformance() {
		int val;
		using var result = new Result(LiquidFFI.Methods.liquid_server_test_retina_performances(&val));
		if (!result.IsOk) {
			Logger.ErrorMessage("Retina performance test failed");
			return null;
		}
		return val;
	}
}
