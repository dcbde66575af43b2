/*
 * Native logger levels, ordered from Off (0) to most verbose, Trace (5).
 */
namespace LiquidFFI;

public enum LiquidLoggerLevel
{
    LiquidLoggerLevel_Off = 0,
    LiquidLoggerLevel_Error = 1,
    LiquidLoggerLevel_Warn = 2,
    LiquidLoggerLevel_Info = 3,
    LiquidLoggerLevel_Debug = 4,
    LiquidLoggerLevel_Trace = 5,
}
