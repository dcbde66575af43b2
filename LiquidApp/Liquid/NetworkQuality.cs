/*
 * Plain record of round-trip time and throughput readings, current and last.
 */
using LiquidFFI;

namespace Liquid
{
    public struct NetworkQuality
    {
        public double rtt;
        public double last_rtt;
        public double signal_rtt;
        public double throughput;
        public double last_throughput;
    }
}
