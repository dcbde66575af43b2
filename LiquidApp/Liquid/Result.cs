/*
 * Turns a native result, a code plus an optional message string, into a managed object with a
 * readable form, and holds the native message until disposal.
 */
using System;

namespace Liquid;

public class Result : IDisposable
{
	public LiquidFFI.liquid_result_code_t Code { get; }
	public bool IsOk { get => Code == LiquidFFI.liquid_result_code_t.LiquidResultSuccess; }
	unsafe private sbyte *OwnedMsg { get; } = null;
	bool disposed = false;
	public string Message { get; } = "";

	unsafe public Result(LiquidFFI.liquid_result_t result)
	{
		Code = result.code;
		if (result.msg != null) {
			OwnedMsg = result.msg;
			Message = new string(OwnedMsg);
		}

		// The message is already copied at this point, so the panic exception carries it.
		if (Code == LiquidFFI.liquid_result_code_t.LiquidResultRustPanicError) {
			throw new LiquidException("Rust Liquid has panicked", this);
		}
	}

	public override string ToString() {
		// Gives e.g. "Invalid Argument: bad path", or only the code name when there is no message.
		return CodeToString(Code) + (Message != "" ?  ": " + Message : "");
	}

	private static string CodeToString(LiquidFFI.liquid_result_code_t code)
	{
		return code switch {
			LiquidFFI.liquid_result_code_t.LiquidResultSuccess            => "Success",
			LiquidFFI.liquid_result_code_t.LiquidResultUnexpectedError    => "Unexpected Error",
			LiquidFFI.liquid_result_code_t.LiquidResultRustPanicError     => "Rust Panic",
			LiquidFFI.liquid_result_code_t.LiquidResultInvalidArgument    => "Invalid Argument",
			_                                                             => code.ToString()
		};
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	unsafe protected virtual void Dispose(bool disposing)	{
		if (!disposed) {
			// Frees the native message once; Message keeps its managed copy, so it stays readable
			// after disposal.
			if (OwnedMsg != null) {
				LiquidFFI.Methods.liquid_string_free(OwnedMsg);
			}
			disposed = true;
		}
	}

	~Result()	{
		Dispose(false);
	}
}
