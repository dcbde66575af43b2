/*
 * Exception for failed native runtime calls; it keeps the failing Result and puts both in its
 * message.
 */
using System;

namespace Liquid
{
    public class LiquidException : Exception
    {
        public Result Result { get; private set; }
        public LiquidException(string msg, Result res) : base($"{msg}: {res}")
        {
            Result = res;
            Data.Add("Rust result", Result);
        }
    }
}
