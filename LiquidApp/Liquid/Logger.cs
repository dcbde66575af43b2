/*
 * Forwards log messages to the native runtime's logger, tagged with a level, the module "UI", and
 * the caller's source file and line. The four level wrappers pass their own caller-filled file and
 * line on to Message, so the recorded location is the original call site rather than this class.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Liquid
{
    public class Logger
    {
        private static readonly String ModuleName = "UI";

        public static void TraceMessage(
            String message,
            [CallerFilePath] String sourceFilePath = "",
            [CallerLineNumber] UInt32 sourceLineNumber = 0)
        {
            Message(LiquidFFI.LiquidLoggerLevel.LiquidLoggerLevel_Trace, message, sourceFilePath, sourceLineNumber);
        }
        public static void InfoMessage(
            String message,
            [CallerFilePath] String sourceFilePath = "",
            [CallerLineNumber] UInt32 sourceLineNumber = 0)
        {
            Message(LiquidFFI.LiquidLoggerLevel.LiquidLoggerLevel_Info, message, sourceFilePath, sourceLineNumber);
        }
        public static void WarnMessage(
            String message,
            [CallerFilePath] String sourceFilePath = "",
            [CallerLineNumber] UInt32 sourceLineNumber = 0)
        {
            Message(LiquidFFI.LiquidLoggerLevel.LiquidLoggerLevel_Warn, message, sourceFilePath, sourceLineNumber);
        }
        public static void ErrorMessage(
            String message,
            [CallerFilePath] String sourceFilePath = "",
            [CallerLineNumber] UInt32 sourceLineNumber = 0)
        {
            Message(LiquidFFI.LiquidLoggerLevel.LiquidLoggerLevel_Error, message, sourceFilePath, sourceLineNumber);
        }
        /// <summary>
        /// Each string is copied into unmanaged memory as ANSI text, so characters outside the
        /// system code page do not survive unchanged. The copies live only for the native call and
        /// are freed right after it, so the native logger must not keep these pointers.
        /// </summary>
        public static unsafe void Message(
            LiquidFFI.LiquidLoggerLevel level,
            String message,
            [CallerFilePath] String sourceFilePath = "",
            [CallerLineNumber] UInt32 sourceLineNumber = 0)
        {
            sbyte* sourcePath = (sbyte*)Marshal.StringToHGlobalAnsi(sourceFilePath).ToPointer();
            sbyte* moduleName = (sbyte*)Marshal.StringToHGlobalAnsi(ModuleName).ToPointer();
            sbyte* _message = (sbyte*)Marshal.StringToHGlobalAnsi(message).ToPointer();
            LiquidFFI.Methods.liquid_log(level, sourcePath, sourceLineNumber, moduleName, _message);
            Marshal.FreeHGlobal((IntPtr)sourcePath);
            Marshal.FreeHGlobal((IntPtr)moduleName);
            Marshal.FreeHGlobal((IntPtr)_message);
        }
    }
}
