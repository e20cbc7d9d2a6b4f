/*
 * Finds NDI sources through the native NDI library and prints them to standard output as a JSON
 * array of objects with name and urlAddress fields. Main initializes the library, creates a finder
 * that includes local sources, polls it five times, then reads the finder's current source array
 * and copies each native entry into an NdiSource. Progress and errors go to standard error, so
 * standard output carries only the JSON.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace NdiDiscovery;

class Program
{
    // NDI SDK P/Invoke declarations
    [DllImport("Processing.NDI.Lib.x64.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool NDIlib_initialize();

    [DllImport("Processing.NDI.Lib.x64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void NDIlib_destroy();

    [DllImport("Processing.NDI.Lib.x64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr NDIlib_find_create_v2(ref NDIlib_find_create_t p_create_settings);

    [DllImport("Processing.NDI.Lib.x64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr NDIlib_find_create_v2(IntPtr p_create_settings);

    [DllImport("Processing.NDI.Lib.x64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void NDIlib_find_destroy(IntPtr p_instance);

    [DllImport("Processing.NDI.Lib.x64.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool NDIlib_find_wait_for_sources(IntPtr p_instance, uint timeout_in_ms);

    /// <summary>
    /// Returns a pointer to a contiguous array of NDIlib_source_t and writes the entry count
    /// through p_no_sources; Main reads it before destroying the finder.
    /// </summary>
    [DllImport("Processing.NDI.Lib.x64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr NDIlib_find_get_current_sources(IntPtr p_instance, ref uint p_no_sources);

    public class NdiSource
    {
        /// <summary>
        /// The lowercase property names become the JSON keys, since JsonSerializer uses property
        /// names as written by default.
        /// </summary>
        public string name { get; set; }
        public string urlAddress { get; set; }
    }

    // Structure definitions
    [StructLayout(LayoutKind.Sequential)]
    public struct NDIlib_find_create_t
    {
        /// <summary>
        /// Marshalled as one byte so the struct matches the native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool show_local_sources;
        public IntPtr p_groups;
        public IntPtr p_extra_ips;
    }

    /// <summary>
    /// Field order must match the native struct, because Marshal.SizeOf of this type is used as the
    /// array stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NDIlib_source_t
    {
        public IntPtr p_ndi_name;
        public IntPtr p_url_address;
    }

    static void Main(string[] args)
    {
        var sources = new List<NdiSource>();

        try
        {
            // Initialize NDI SDK
            if (!NDIlib_initialize())
            {
                Console.Error.WriteLine("Failed to initialize NDI SDK");
                Console.WriteLine("[]");
                return;
            }

            // Create find instance
            var createSettings = new NDIlib_find_create_t
            {
                show_local_sources = true,
                p_groups = IntPtr.Zero,
                p_extra_ips = IntPtr.Zero
            };

            IntPtr findInstance = NDIlib_find_create_v2(ref createSettings);
            if (findInstance == IntPtr.Zero)
            {
                Console.Error.WriteLine("Failed to create NDI finder");
                // Initialization succeeded, so the library is torn down before the early return.
                NDIlib_destroy();
                Console.WriteLine("[]");
                return;
            }

            Console.Error.WriteLine("NDI finder created, waiting for sources...");

            // Poll for sources
            int pollCount = 5;
            int timeoutPerPollMs = 2000;

            // The counts found here are only logged. The wait's result is ignored, so each pass
            // can block up to 2000 ms, up to 10 seconds over five polls.
            for (int poll = 1; poll <= pollCount; poll++)
            {
                // Wait for sources
                NDIlib_find_wait_for_sources(findInstance, (uint)timeoutPerPollMs);
                
                uint numSources = 0;
                NDIlib_find_get_current_sources(findInstance, ref numSources);
                Console.Error.WriteLine($"Poll {poll}/{pollCount}: Found {numSources} source(s)");
            }

            // Get final source list
            uint finalNumSources = 0;
            IntPtr finalSourcesPtr = NDIlib_find_get_current_sources(findInstance, ref finalNumSources);
            
            Console.Error.WriteLine($"Final result: {finalNumSources} NDI source(s)");

            if (finalNumSources > 0 && finalSourcesPtr != IntPtr.Zero)
            {
                int sourceSize = Marshal.SizeOf<NDIlib_source_t>();

                for (int i = 0; i < finalNumSources; i++)
                {
                    // On x64 each entry holds two 8-byte pointers, so sourceSize is 16 and entry 2
                    // starts at byte offset 32.
                    IntPtr sourcePtr = IntPtr.Add(finalSourcesPtr, i * sourceSize);
                    var source = Marshal.PtrToStructure<NDIlib_source_t>(sourcePtr);

                    string name = source.p_ndi_name != IntPtr.Zero
                        ? Marshal.PtrToStringUTF8(source.p_ndi_name)
                        : "";
                    string url = source.p_url_address != IntPtr.Zero
                        ? Marshal.PtrToStringUTF8(source.p_url_address)
                        : "";

                    // Entries without a name are dropped, while an entry with a missing URL is
                    // kept with an empty urlAddress.
                    if (!string.IsNullOrEmpty(name))
                    {
                        Console.Error.WriteLine($"  - {name} ({url})");
                        sources.Add(new NdiSource { name = name, urlAddress = url });
                    }
                }
            }

            // Cleanup
            NDIlib_find_destroy(findInstance);
            // The finder is destroyed first, because it belongs to the library being shut down
            // here.
            NDIlib_destroy();
        }
        catch (Exception ex)
        {
            // Sources collected before the exception are still serialized below, so output stays a
            // JSON array.
            Console.Error.WriteLine($"Error: {ex.Message}");
        }

        // Output JSON
        Console.WriteLine(JsonSerializer.Serialize(sources));
    }
}
