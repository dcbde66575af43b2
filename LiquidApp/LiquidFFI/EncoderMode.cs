namespace LiquidFFI
{
    /// <summary>
    /// Denotes the encoding mode.
    /// </summary>
    public enum EncoderMode
    {
        /// <summary>
        /// Both tiled and streaming codecs are used.
        /// </summary>
        ENCODER_MODE_BOTH,
        /// <summary>
        /// Only the tiled codec is used.
        /// </summary>
        ENCODER_MODE_TILE_CODEC_ONLY,
        /// <summary>
        /// Only the streaming codecs is used.
        /// </summary>
        ENCODER_MODE_STREAMING_CODEC_ONLY,
    };
}
