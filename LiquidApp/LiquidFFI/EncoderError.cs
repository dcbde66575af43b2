namespace LiquidFFI;

/// <summary>
/// Specifies the Encoder error type.
/// </summary>
public enum EncoderError
{
    /// <summary>
    /// Zero means success, and every failure is a distinct negative code.
    /// </summary>
    ENCODER_ERROR_OK = 0,
    ENCODER_ERROR_DROPPED_FRAME = -1,
    ENCODER_ERROR_ILL_FORMED_FRAME_DATA = -2,
    ENCODER_ERROR_FRAME_DATA_MISMATCH = -3,
    ENCODER_ERROR_ERROR = -4,
    ENCODER_ERROR_ENCODER_NULL = -5,
}
