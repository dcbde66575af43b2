/*
 * Gives the app's reverse-domain bundle identity, the plain records passed between the engine
 * layer and the UI, and the storage path helpers. Storage names the app's data folder after
 * BundleID.ToString(). AdjustedPath asks the operating system for the current package family name
 * and rewrites a path under LocalApplicationData into the packaged location that other processes
 * see. When the process has no package, or the path lies elsewhere, the path comes back unchanged.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace UI.Interfaces
{
    /// <summary>
    /// Three parts joined with dots in this order. Storage uses the result as a folder name, so
    /// each part must be valid in a file path.
    /// </summary>
    public struct BundleID
    {
        public string Qualifier { get; init; }
        public string Organization { get; init; }
        public string Application { get; init; }

        /// <summary>
        /// Reverse-domain form, e.g. com.garderix.LunaDisplay.
        /// </summary>
        public override string ToString() => $"{Qualifier}.{Organization}.{Application}";
    }

    public class Dependency
    {
        public DependencyId Id { get; }
        public string UseCase { get; }
        public Operation Operation { get; }

        public Dependency(DependencyId package, string useCase, Operation operation)
        {
            Id = package;
            UseCase = useCase;
            Operation = operation;
        }
    }

    public record NewItemsInfo
    {
        public string? NewItemsUrl { get; init; }
    }

    public class AppInfo
    {
        public string? LocalizedName { get; init; }
        public string? Path { get; init; }
        public string? Version { get; init; }
    }

    public class WantsResizeArgs : EventArgs
    {
        public double Width { get; }
        public double Height { get; }

        public WantsResizeArgs(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    public static class Storage
    {
        /// <summary>
        /// The bundle's folder under LocalApplicationData, where logs and reports live.
        /// </summary>
        public static string LocalAppDataFolder(BundleID bundleID) =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), bundleID.ToString());

        /// <summary>
        /// Returns 0 on success. When the buffer is null or too small, it writes the needed length
        /// into packageFamilyNameLength.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder? packageFamilyName);

        /// <summary>
        /// Inside an MSIX package, writes under LocalApplicationData land in the package's
        /// LocalCache; this gives the path as seen from outside the package. Unpackaged, the path
        /// is returned unchanged.
        /// </summary>
        public static string AdjustedPath(string path, BundleID bundleID)
        {
            string? family = null;
            try
            {
                int length = 0;
                // The first call only learns the length, so its return value is ignored.
                GetCurrentPackageFamilyName(ref length, null);
                var name = new StringBuilder(length);
                // Family is set only when a length came back and the second call returned 0.
                // Otherwise it stays null and the path is treated as unpackaged.
                if (length > 0 && GetCurrentPackageFamilyName(ref length, name) == 0)
                    family = name.ToString();
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Case-insensitive prefix test on the text of the path.
            if (family == null || !path.StartsWith(localAppData, StringComparison.OrdinalIgnoreCase))
                return path;

            string relative = System.IO.Path.GetRelativePath(localAppData, path);
            return System.IO.Path.Combine(localAppData, "Packages", family, "LocalCache", "Local", relative);
        }
    }
}
