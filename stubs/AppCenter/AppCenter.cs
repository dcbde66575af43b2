// Stand-in for the AppCenter analytics service, which no registry serves here. Only the members
// the app calls: AppCenter.Start and Analytics.TrackEvent, which writes the event to the trace
// output instead of sending it.
using System.Diagnostics;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Trace.WriteLine($"AppCenter started with {string.Join(", ", services.Select(s => s.Name))}");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string>? properties = null)
        {
            string props = properties == null ? "" : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            Trace.WriteLine($"AppCenter event {name} {{{props}}}");
        }
    }
}
